// Stand-in for AutoCAD (Autodesk.AutoCAD.Runtime commands and exceptions, HostApplicationServices, the
// command line): plain behaviour so the add-in's code runs here. A typed command runs the [CommandMethod]
// of that name from the loaded assemblies once the thread's message loop is idle; the support path is the
// drawing's folder, then the current folder, then the program's folder.
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute(string globalName) : Attribute
    {
        public string GlobalName { get; } = globalName;
    }

    public class Exception(string message) : System.Exception(message);
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum FindFileHint { Default }

    public sealed class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new();

        public string FindFile(string fileName, Database database, FindFileHint hint) =>
            new[] { database?.Filename is { Length: > 0 } file ? Path.GetDirectoryName(file) : "", Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory }
                .Where(folder => folder != "").Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists)
            ?? throw new Runtime.Exception("eFileNotFound: " + fileName);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class Document
    {
        /// <summary>Queues the text on the command line: its first word names the command, which
        /// runs when the thread's message loop is idle (at once on a thread with none).</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            var name = command.Trim().Split(' ', '\n').FirstOrDefault()?.TrimStart('_', '.', '-') ?? "";
            var method = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance))
                .FirstOrDefault(m => string.Equals(m.GetCustomAttribute<Runtime.CommandMethodAttribute>()?.GlobalName, name, StringComparison.OrdinalIgnoreCase));
            Action run = method == null ? () => Editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".\n")
                : () => method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
            if (!System.Windows.Forms.Application.MessageLoop) { run(); return; }
            EventHandler idle = null;
            idle = (_, _) => { System.Windows.Forms.Application.Idle -= idle; run(); };
            System.Windows.Forms.Application.Idle += idle;
        }
    }
}
