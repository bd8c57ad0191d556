/*
 * Guards scripts and typed commands in two ways. Validate binds a compiled script and refuses any
 * symbol whose qualified name falls under a denied prefix. Fence, in Project only mode, rewrites
 * script source so that path arguments, the receivers of save and close calls, and the arguments
 * of typing calls are wrapped in calls to Inside, Own and Typed, which check them while the script
 * runs. Command and Aliases check text typed through the dialog helper. Within, shared by these
 * checks, compares link-resolved paths, and the lookup sets are read-only after type
 * initialization.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Ixtavex.Core
{
    /// <summary>
    /// What a script may not reach: the calls that end the host, load or emit code, reach the
    /// network or start processes, or write files. In Project only mode it also covers the saves,
    /// opens and typed commands that would change a file outside the project.
    /// </summary>
    public static class ScriptSandbox
    {
        /// <summary>
        /// Appended to a refusal that Full access would lift; host enders and file writes get no
        /// such suffix.
        /// </summary>
        private const string AskFull = " This needs Full access: call request_full_access to ask the engineer to switch this chat to it.";
        /// <summary>
        /// Appended when the blocked symbol is a file write, pointing the script at returning data
        /// instead.
        /// </summary>
        private const string ReturnData = " Return the data instead: a large result is saved to a file and its path comes back. Write any file needed afterwards, outside the script. Or call request_full_access for Full access.";
        /// <summary>
        /// Gives names such as System.IO.File.WriteAllText, with namespace and containing types but
        /// no parameters, so every overload of a member matches the same denied string.
        /// </summary>
        private static readonly SymbolDisplayFormat Qualified = new SymbolDisplayFormat(
            typeQualificationStyle: SymbolDisplayTypeQualificationStyle.NameAndContainingTypesAndNamespaces,
            memberOptions: SymbolDisplayMemberOptions.IncludeContainingType);

        /// <summary>A member that opens a file, and the argument that names it.</summary>
        private static readonly Dictionary<string, int> PathAt = new Dictionary<string, int>
        {
            ["SaveAs"] = 0, ["CloseAndSave"] = 0, ["DxfOut"] = 0, ["Export"] = 0,
            ["Open"] = 0, ["OpenFile"] = 0, ["Save"] = 0, ["SaveProjectAsync"] = 1,
        };
        /// <summary>A member that saves or closes the open document, wherever that document is.</summary>
        private static readonly HashSet<string> Owning = new HashSet<string>(
            new[] { "Save", "Close", "SaveAndClose", "SynchronizeWithCentral", "SaveModel" });

        /// <summary>Calls that switch the whole application to another document- STAAD.Pro's own file, which is not the one the bridge has open.</summary>
        private static readonly HashSet<string> Swapping = new HashSet<string>(new[] { "OpenSTAADFile", "NewSTAADFile", "CloseSTAADFile" });

        /// <summary>Calls that type into the drawing.</summary>
        private static readonly HashSet<string> Typing = new HashSet<string>(new[] { "Command", "CommandAsync", "SendStringToExecute", "PostCommand", "LookupPostableCommandId", "LookupCommandId", "SendCommand" });

        /// <summary>Typed commands that save, export or close.</summary>
        private static readonly System.Text.RegularExpressions.Regex Writes = new System.Text.RegularExpressions.Regex(@"^(SAVEAS|SAVEALL|WBLOCK|DXFOUT|EXPORT\w*|ETRANSMIT|ARCHIVE|SYNC\w*|CLOSE\w*|QUIT|EXIT)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Used by Within only to open a handle to a path that already exists; access 0 asks for no
        /// read or write rights, and the SafeFileHandle is disposed after each probe.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

        /// <summary>
        /// Returns the length written, or the buffer size needed when the buffer is too small, so
        /// the caller checks the result against its buffer size.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle file, System.Text.StringBuilder path, int size, uint flags);

        /// <summary>
        /// Each entry is matched exactly or as a dotted prefix, so a namespace or type entry covers
        /// all of its members. Order matters: Validate reports the first match, and because
        /// HostEnders comes first, Process.Kill reports as a host ender rather than under
        /// System.Diagnostics.Process. Being a property, it builds a new array on each read and
        /// does not depend on static field order.
        /// </summary>
        private static string[] Denied =>
        [
            .. HostEnders,
            "System.Environment.SetEnvironmentVariable",
            "System.AppDomain.CreateDomain",
            "System.AppDomain.Load", "System.AppDomain.ExecuteAssembly", "System.AppDomain.ExecuteAssemblyByName",
            "System.AppDomain.CreateInstance", "System.AppDomain.CreateInstanceAndUnwrap",
            "System.AppDomain.CreateInstanceFrom", "System.AppDomain.CreateInstanceFromAndUnwrap",
            "System.AppDomain.CreateComInstanceFrom", "System.AppDomain.DefineDynamicAssembly",
            "System.Diagnostics.Process", "System.Diagnostics.ProcessStartInfo",
            "System.Net",
            "Ixtavex.Core.CheckIn", "Ixtavex.Core.PluginRuntime",
            "Tekla.Structures.Model.Operations.Operation.RunMacro",
            .. FileWrites,
            "System.Reflection.Assembly.Load", "System.Reflection.Assembly.LoadFrom",
            "System.Reflection.Assembly.LoadFile", "System.Reflection.Assembly.UnsafeLoadFrom",
            "System.Reflection.Assembly.LoadWithPartialName", "System.Reflection.Assembly.CreateInstance",
            "Microsoft.CodeAnalysis", "System.CodeDom.Compiler",
            "Microsoft.CSharp.CSharpCodeProvider", "Microsoft.VisualBasic.VBCodeProvider",
            // Each of these emits or expression-compiles IL.
            "System.Reflection.Emit", "System.Linq.Expressions",
            "System.Runtime.Loader.AssemblyLoadContext",
            // Native code and raw memory.
            "System.Runtime.InteropServices.DllImportAttribute", "System.Runtime.InteropServices.NativeLibrary",
            "System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer",
            "System.Runtime.CompilerServices.Unsafe", "System.Runtime.InteropServices.MemoryMarshal",
            "System.Runtime.InteropServices.Marshal.Copy",
            "System.Runtime.InteropServices.Marshal.WriteByte", "System.Runtime.InteropServices.Marshal.WriteInt16",
            "System.Runtime.InteropServices.Marshal.WriteInt32", "System.Runtime.InteropServices.Marshal.WriteInt64",
            "System.Runtime.InteropServices.Marshal.WriteIntPtr", "System.Runtime.InteropServices.Marshal.StructureToPtr",
            // Calls made by reflection, which would get round every name in this list.
            "System.Reflection.MethodBase.Invoke", "System.Reflection.ConstructorInfo.Invoke",
            "System.Reflection.MethodInvoker", "System.Reflection.ConstructorInvoker",
            "System.Reflection.PropertyInfo.SetValue", "System.Reflection.FieldInfo.SetValue",
            "System.Type.InvokeMember", "System.Activator",
            "System.Delegate.DynamicInvoke", "System.Delegate.CreateDelegate",
            "System.Reflection.MethodInfo.CreateDelegate", "System.Runtime.CompilerServices.CallSite",
            "Microsoft.CSharp.RuntimeBinder", "System.Windows.Data.ObjectDataProvider", "System.Windows.Markup.XamlReader",
            "System.Xaml.XamlServices", "System.Xml.Xsl.XsltSettings",
            "System.Runtime.Serialization.Formatters", "System.Runtime.Serialization.NetDataContractSerializer",
            "Newtonsoft.Json.TypeNameHandling",
            "Microsoft.Win32.Registry.SetValue", "Microsoft.Win32.RegistryKey.SetValue",
            "Microsoft.Win32.RegistryKey.CreateSubKey",
            "Microsoft.Win32.RegistryKey.DeleteValue", "Microsoft.Win32.RegistryKey.DeleteSubKey",
            "Microsoft.Win32.RegistryKey.DeleteSubKeyTree", "Microsoft.Win32.RegistryKey.SetAccessControl",
            "Microsoft.Win32.RegistryAclExtensions.SetAccessControl",
        ];

        /// <summary>Calls that write, move or delete a file, which a script returns data for instead.</summary>
        private static string[] FileWrites => new[]
        {
            "System.IO.File.WriteAllText", "System.IO.File.WriteAllBytes", "System.IO.File.WriteAllLines",
            "System.IO.File.WriteAllTextAsync", "System.IO.File.WriteAllBytesAsync",
            "System.IO.File.WriteAllLinesAsync",
            "System.IO.File.AppendAllText", "System.IO.File.AppendAllLines",
            "System.IO.File.AppendAllTextAsync", "System.IO.File.AppendAllLinesAsync",
            "System.IO.File.AppendText", "System.IO.File.Create", "System.IO.File.CreateText",
            "System.IO.File.Open", "System.IO.File.OpenWrite",
            "System.IO.File.Delete", "System.IO.File.Move", "System.IO.File.Copy", "System.IO.File.Replace",
            "System.IO.File.SetAttributes", "System.IO.File.Encrypt", "System.IO.File.Decrypt",
            "System.IO.FileInfo.Delete", "System.IO.FileInfo.MoveTo", "System.IO.FileInfo.CopyTo",
            "System.IO.FileInfo.Create", "System.IO.FileInfo.CreateText", "System.IO.FileInfo.AppendText",
            "System.IO.FileInfo.Open", "System.IO.FileInfo.OpenWrite", "System.IO.FileInfo.Replace",
            "System.IO.Directory.Delete", "System.IO.Directory.Move", "System.IO.DirectoryInfo.Delete",
            "System.IO.DirectoryInfo.MoveTo",
            // A stream, a writer from a path, or a raw handle opens a file for writing as well.
            "System.IO.FileStream", "System.IO.StreamWriter.StreamWriter", "System.IO.File.OpenHandle", "System.IO.RandomAccess",

            // ZipFile and its extensions create and extract archives on disk.
            "System.IO.Compression.ZipFile", "System.IO.Compression.ZipFileExtensions",

            // Each of these writes a file from its own path.
            "System.Xml.Linq.XDocument.Save", "System.Xml.Linq.XElement.Save", "System.Xml.Linq.XStreamingElement.Save",
            "System.Xml.XmlDocument.Save", "System.Xml.XmlWriter.Create", "System.Xml.XmlTextWriter.XmlTextWriter",
            "System.Data.DataSet.WriteXml", "System.Data.DataSet.WriteXmlSchema",
            "System.Data.DataTable.WriteXml", "System.Data.DataTable.WriteXmlSchema",
        };

        /// <summary>
        /// Read once when the type initializes; with the variable unset, MayWrite allows every
        /// path.
        /// </summary>
        private static readonly bool OutsideChat = Environment.GetEnvironmentVariable("IXTAVEX_CHAT") == null;

        /// <summary>
        /// Compared case-insensitively; Known also treats three or more letters as any command they
        /// start.
        /// </summary>
        static readonly HashSet<string> DeniedCommands = new HashSet<string>(new[]
        {
            "SHELL", "SH", "START", "NETLOAD", "APPLOAD", "ARX", "SCRIPT", "ACTPLAY",
            "VBALOAD", "VBARUN", "VBAIDE", "VBAMAN", "VLIDE", "VLISP",
            "CUILOAD", "MENULOAD", "MENU",
            "SETVAR", "SECURELOAD", "TRUSTEDPATHS", "TRUSTEDDOMAINS", "LEGACYCODESEARCH",
        }, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Throws if the script uses anything in the denied list.</summary>
        public static void Validate(Compilation compilation, bool full = false)
        {
            // Full access checks only the host enders and also skips the dynamic check below.
            var denied = full ? HostEnders : Denied;
            // Only the first syntax tree of the compilation is walked.
            var tree = compilation.SyntaxTrees.First();
            var model = compilation.GetSemanticModel(tree);
            foreach (var node in tree.GetRoot().DescendantNodes())
            {
                // A dynamic expression binds at run time, where none of the names below could be
                // checked.
                if (!full && model.GetTypeInfo(node).Type is { TypeKind: TypeKind.Dynamic })
                    throw new JsonRpcDispatchException($"{PluginRuntime.App}.SANDBOX_VIOLATION",
                        "Script blocked: dynamic is not available to scripts." + AskFull);
                // Nodes without a single bound symbol, such as statements or unresolved names, are
                // skipped.
                var target = model.GetSymbolInfo(node).Symbol;
                if (target is null) continue;

                var name = target.ToDisplayString(Qualified);
                // For example, System.Net.Http.HttpClient.SendAsync matches System.Net through the
                // dotted prefix, while a name such as System.Networking would not match, since the
                // prefix must be followed by a dot.
                var hit = denied.FirstOrDefault(d => name == d || name.StartsWith(d + ".", StringComparison.Ordinal));
                // HostEnders.Contains and FileWrites.Contains compare the matched entry itself, so
                // the suffix follows the list that entry came from.
                if (hit is not null)
                    // Full access does not lift what ends the host, and a file write is answered by
                    // returning the data rather than by asking for Full access.
                    throw new JsonRpcDispatchException($"{PluginRuntime.App}.SANDBOX_VIOLATION",
                        $"Script blocked: {hit} is not available to scripts." +
                        (HostEnders.Contains(hit) ? "" : FileWrites.Contains(hit) ? ReturnData : AskFull));
            }
        }

        /// <summary>Denied even on Full access- a .Exit, .Kill or .CloseMainWindow on the host's own process is what ends it.</summary>
        private static string[] HostEnders => new[]
        {
            "System.Environment.Exit", "System.Environment.FailFast",
            "System.Diagnostics.Process.Kill", "System.Diagnostics.Process.CloseMainWindow",
        };

        /// <summary>Whether a path may be written: always when no project folders are given or outside a chat, otherwise only inside one of them.</summary>
        public static bool MayWrite(System.Text.Json.Nodes.JsonObject parameters, string path)
        {
            var folders = parameters?["allowed"] as System.Text.Json.Nodes.JsonArray;
            // A null parameters object also leaves folders null, which allows the write; each
            // folder entry is cast to string.
            return folders is null || OutsideChat || folders.Any(f => Within(path, (string)f));
        }

        /// <summary>Throws if a path is outside the project folders; a value of a type named *Path cannot be checked and is refused.</summary>
        public static T Inside<T>(T target, params string[] folders)
        {
            // Values that are not strings leave path null and are judged only by their type name
            // below.
            var path = target as string;
            // A bare word with no extension and no folder part is a name, not a file.
            if (path is not null && !System.IO.Path.IsPathRooted(path) && !System.IO.Path.HasExtension(path) && System.IO.Path.GetFileName(path) == path)
                return target;
            // A string must lie within a folder. A non-string whose type name ends in Path is
            // refused. Any other value, and null, passes unchanged.
            if (path is not null ? !folders.Any(f => Within(path, f)) : target is { } o && o.GetType().Name.EndsWith("Path")) throw Outside(target.ToString());
            return target;
        }

        /// <summary>
        /// Wraps the receiver of a save or close call in a Fence-rewritten script. With mine true,
        /// a receiver whose file cannot be found is allowed. Otherwise the file must lie within a
        /// folder, and the target is returned so the call proceeds on it.
        /// </summary>
        public static T Own<T>(T target, bool mine, params string[] folders)
        {
            // The target's own file first, then that of its Document or Database.
            var document = FileOf(target) ?? FileOf(Get(target, "Document")) ?? FileOf(Get(target, "Database"));
            if (document is null && mine) return target;
            // A document of "" fails Within and reports as a file never saved, while null reports
            // as the current document.
            if (document is null || !folders.Any(f => Within(document, f)))
                throw Outside(document is { Length: > 0 } ? document : document is null ? "The current document" : "A file never saved");
            return target;
        }

        /// <summary>
        /// Reads a public instance property by name through reflection and gives null for a null
        /// object or a missing property.
        /// </summary>
        private static object Get(object o, string name) => o?.GetType().GetProperty(name)?.GetValue(o);
        /// <summary>
        /// PathName is tried before Filename, and a value that is not a string counts as no file.
        /// </summary>
        private static string FileOf(object o) => (Get(o, "PathName") ?? Get(o, "Filename")) as string;

        /// <summary>
        /// Runs as a wrapper around each argument of a typing call. It returns the text unchanged
        /// unless a word saves or closes. Example: ID_FILE_SAVE_AS becomes ID, FILE, SAVEAS, and
        /// SAVEAS matches Writes and throws. QSAVE throws only when mine is false, and a plain SAVE
        /// outside a resource id always throws.
        /// </summary>
        public static T Typed<T>(T text, bool mine)
        {
            foreach (var s in Said(text))
            {
                // A resource id (ID_...) is split on underscores, with SAVE_AS read as one word.
                bool civil = s.StartsWith("ID_", StringComparison.OrdinalIgnoreCase);
                // Resource ids split on spaces and underscores. Other text splits on whitespace,
                // brackets and quotes. Each word loses leading command prefixes such as _ . - ' +
                // and is upper-cased.
                foreach (var w in (civil ? s.ToUpperInvariant().Replace("SAVE_AS", "SAVEAS") : s).Split((civil ? " _" : " \t\r\n()\"").ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimStart('_', '.', '-', '\'', '+').ToUpperInvariant()))
                {
                    // QSAVE, and SAVE in a resource id, save the open document in place; any other save writes a new file.
                    if ((w == "QSAVE" || (civil && w == "SAVE")) ? !mine : w == "SAVE" || Writes.IsMatch(w)) throw Outside("Typed " + w + ": what it saves");
                }
            }
            return text;
        }

        /// <summary>
        /// A string is tested before IEnumerable because a string is itself enumerable. An enum
        /// contributes its name. A collection is flattened recursively, and anything else
        /// contributes nothing.
        /// </summary>
        private static IEnumerable<string> Said(object text) => text is string or Enum ? new Stack<string>(new[] { text.ToString() }) : text is System.Collections.IEnumerable parts ? parts.Cast<object>().SelectMany(Said) : Array.Empty<string>();

        /// <summary>
        /// True when path is folder itself or lies beneath it, after both are resolved through any
        /// junction or symbolic link.
        /// </summary>
        private static bool Within(string path, string folder)
        {
            // An empty path is never inside a folder.
            if (path == "") return false;
            // The link, not the path as written: a junction or symlink inside the project folder
            // otherwise passes this and writes anywhere it points.
            string Real(string p)
            {
                // Relative paths resolve against the current directory here.
                var full = System.IO.Path.GetFullPath(p);
                // A target that does not exist (or cannot be opened) resolves at its deepest existing
                // ancestor, which is where the link- if there is one- has to be.
                for (string d = full; d != null; d = System.IO.Path.GetDirectoryName(d))
                    using (var h = CreateFile(d, 0, 7, IntPtr.Zero, 3, 0x02000000, IntPtr.Zero))
                    {
                        // Walks from the full path up to its root, where GetDirectoryName gives
                        // null, and stops at the first level that opens.
                        var sb = new System.Text.StringBuilder(1024);
                        // A result from 1 to 1023 means the final path fit in the buffer; the part
                        // of the original path below that level is added back.
                        if (!h.IsInvalid && GetFinalPathNameByHandle(h, sb, sb.Capacity, 0) is > 0 and < 1024)
                            return sb.ToString().Replace(@"\\?\UNC\", @"\\").Replace(@"\\?\", "") + full.Substring(d.Length);
                    }
                // If no level opens, the unresolved full path is compared.
                return full;
            }

            // Checked on the remainder, not just the start, so that "C:\project-secrets" is not inside
            // a project called "C:\project".
            var (p, f) = (Real(path).TrimEnd('\\', '/'), Real(folder).TrimEnd('\\', '/'));
            // Trailing separators are dropped first, so C:\project\ and C:\project compare equal.
            return p.Equals(f, StringComparison.OrdinalIgnoreCase) || p.StartsWith(f + @"\", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw Outside(...).
        /// </summary>
        public static JsonRpcDispatchException Outside(string what) => new JsonRpcDispatchException(
                $"{PluginRuntime.App}.OUTSIDE", $"{what} is outside the project, so it is not saved: in Project only mode Ixtavex changes files only in the project and its draft folder. Save into one of those, or ask the engineer to open it themselves or switch this chat to Full access.");

        // Reads a PGP file: an alias maps to the command it names, and an external command (no *) to SHELL.
        public static Dictionary<string, string> Aliases(IEnumerable<string> pgp)
        {
            // Later lines for the same alias overwrite earlier ones, and keys ignore case.
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // For example, a line L, *LINE maps L to LINE, and a line NP, NOTEPAD maps NP to
            // SHELL. A line starting with ; cannot match the first group and is skipped.
            foreach (var m in pgp.Select(line => System.Text.RegularExpressions.Regex.Match(line, @"^\s*([^;,\s]+)\s*,\s*(\*?)([^,\s]*)")).Where(m => m.Success))
                aliases[m.Groups[1].Value] = m.Groups[2].Value == "*" ? m.Groups[3].Value : "SHELL";
            return aliases;
        }

        /// <summary>
        /// Throws on the first word that is refused, and returns nothing when the text passes.
        /// </summary>
        public static void Command(string text, System.Collections.Generic.IReadOnlyDictionary<string, string> aliases, bool full = false)
        {
            // (handent "...") only hands back an entity that is already open, so it is taken out first.
            var words = System.Text.RegularExpressions.Regex.Replace(text, @"\(handent\s+""[0-9A-Fa-f]+""\)", " ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            // Any other LISP, and the commands that run or load code, need Full access.
            if (!full) if (words.FirstOrDefault(w => w.IndexOfAny(new[] { '(', ')' }) >= 0 || Known(w, DeniedCommands, aliases)) is { } bad)
                throw new JsonRpcDispatchException($"{PluginRuntime.App}.INVALID_INPUT",
                    $"'{bad}' cannot be typed through the dialog helper: only a command and its answers, with LISP only as (handent \"...\")." + AskFull);

            // Closing or saving the drawing goes through the app's own tools.
            string[] closing = { "CLOSE", "CLOSEALL", "QUIT", "SAVE", "SAVEAS", "QSAVE", "SAVEALL" };
            // Matched exactly after the prefixes are trimmed, so -QSAVE and _.SAVEAS are both
            // refused, even on Full access.
            if (words.Where(w => closing.Contains(w.TrimStart('_', '.', '-', '\'', '+').ToUpperInvariant())).FirstOrDefault() is { } drawing)
                throw new JsonRpcDispatchException($"{PluginRuntime.App}.INVALID_INPUT",
                    $"'{drawing}' cannot be typed through the dialog helper: close or save the drawing with civil3d_close or civil3d_save.");
        }

        private static bool Known(string command, IEnumerable<string> commands, IReadOnlyDictionary<string, string> aliases)
        {
            // Only the typed word is trimmed of ' and +; a resolved alias drops only _ . -.
            command = command.TrimStart('_', '.', '-', '\'', '+');
            // An alias is checked as the command it runs, and three letters or more as any command they start.
            if (aliases.TryGetValue(command, out var real))
                command = real.TrimStart('_', '.', '-');
            // The alias map is followed one step only. Two-letter words such as SH must match
            // exactly, so ST is allowed while STA matches START.
            return commands.Any(d => d.Equals(command, StringComparison.OrdinalIgnoreCase)
                || (command.Length >= 3 && d.StartsWith(command, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>Expression wrapper around the check helpers, used by Fence's rewrite of a script.</summary>
        internal static ExpressionSyntax Guard(string check, ExpressionSyntax e, string with) => SyntaxFactory.ParseExpression(
            $"global::Ixtavex.Core.ScriptSandbox.{check}({e}, {with})");

        /// <summary>
        /// Rewrites only when an allowed list is given, and returns source text with calls back
        /// into this class. Folder values become C# string literals passed as params arguments.
        /// </summary>
        public static string Fence(string code, System.Text.Json.Nodes.JsonObject parameters)
        {
            var allowed = parameters?["allowed"] as System.Text.Json.Nodes.JsonArray;
            if (allowed is null) return code;
            var folders = string.Join(", ", allowed.Select(f => SymbolDisplay.FormatLiteral((string)f, true)));
            // Without an outside key, mine is true, so documents with no file and in-place saves
            // are allowed.
            string mine = parameters["outside"] == null ? "true" : "false";

            // Parsed as a script, so top-level statements are accepted.
            var tree = CSharpSyntaxTree.ParseText(code, new CSharpParseOptions(LanguageVersion.Latest, kind: SourceCodeKind.Script)).GetRoot();

            // A guarded member has to be called directly, as x.Name(...), so the rewrite below can check it.
            foreach (var id in tree.DescendantNodes().OfType<SimpleNameSyntax>())
            {
                // This loop sees every simple name, not only calls, so a guarded verb used in any
                // shape is found.
                var verb = id.Identifier.ValueText;
                // STAAD.Pro has one model open, and these switch it to another.
                if (Swapping.Contains(verb))
                    throw new JsonRpcDispatchException($"{PluginRuntime.App}.OUTSIDE",
                        $"In Project only mode a script may not call {verb}: open, start and close models with Ixtavex's own tools.");
                // Names that are none of the guarded verbs are left to the rewrite untouched.
                if (!PathAt.ContainsKey(verb) && !Owning.Contains(verb) && !Typing.Contains(verb)) continue;

                // True for the name in x.Verb and in x?.Verb.
                var member = (id.Parent as MemberAccessExpressionSyntax)?.Name == id
                    || id.Parent is MemberBindingExpressionSyntax;
                // A bare name is a plain identifier such as Verb(...) or a method group. The left
                // side of a member access, a qualified name, or a named-argument label is neither
                // bare nor a member.
                var bare = !member && !(id.Parent is MemberAccessExpressionSyntax || id.Parent is QualifiedNameSyntax || id.Parent is NameColonSyntax);
                // For a member, the whole access expression is what must be invoked.
                var call = member ? id.Parent : id;
                var invoked = call.Parent is InvocationExpressionSyntax p && p.Expression == call;
                // Refuses a guarded verb used as a method group, such as list.ForEach(doc.Save).
                // It also refuses an owning verb not reached through x.Verb, since Own needs that
                // receiver. So Save() and doc?.Save() throw, while SaveAs(path) passes, because
                // only its argument is checked.
                if (member || bare)
                    if (!invoked || !(member && id.Parent is MemberAccessExpressionSyntax) && Owning.Contains(verb))
                        throw new JsonRpcDispatchException($"{PluginRuntime.App}.OUTSIDE", $"In Project only mode {verb} is called directly, as x.{verb}(...), so the file it writes is checked.");
            }

            // ReplaceNodes hands the lambda each invocation with its inner invocations already
            // rewritten, so nested calls are each guarded.
            var rewritten = tree.ReplaceNodes(tree.DescendantNodes().OfType<InvocationExpressionSyntax>(), (_, call) =>
            {
                // Any other invocation shape yields no name, which matches no guarded set.
                var verb = (call.Expression as MemberAccessExpressionSyntax)?.Name
                    ?? (call.Expression as MemberBindingExpressionSyntax)?.Name
                    ?? call.Expression as SimpleNameSyntax;


                var name = verb?.Identifier.ValueText ?? "";
                // A named argument counts when its name is a path, file, folder or name; otherwise the position PathAt gives.
                var args = call.ArgumentList.Arguments;
                // A typing call has every argument wrapped in Typed and skips the path and owner
                // guards.
                if (Typing.Contains(name))
                    return call.ReplaceNodes(args.Select(a => a.Expression), (_, e) => Guard("Typed", e, mine));
                // The position counts every argument, named or not. For example,
                // SaveProjectAsync(p, "x.stp") guards its second argument, and SaveAs(fileName: f)
                // guards f by its name.
                var paths = PathAt.TryGetValue(name, out var at)
                    ? args.Where((a, i) => a.NameColon is not null
                        ? System.Text.RegularExpressions.Regex.IsMatch(a.NameColon.Name.Identifier.ValueText, "path|file|folder|name", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                        : i == at).Select(a => a.Expression).ToList()
                    : new List<ExpressionSyntax>();
                // Each chosen argument becomes Inside(argument, folder literals).
                var with = call.ReplaceNodes(paths, (_, e) => Guard("Inside", e, folders));

                // A call whose only argument is the literal false keeps its receiver unwrapped, so
                // doc.Close(false) is not checked against the folders.
                if (Owning.Contains(name) && with.Expression is MemberAccessExpressionSyntax m
                        && !(args.Count == 1 && args[0].Expression.IsKind(SyntaxKind.FalseLiteralExpression)))
                    with = with.WithExpression(m.WithExpression(Guard("Own", m.Expression, $"{mine}, {folders}")));
                // A call such as doc.Save("a.dwg") comes out with both the argument wrapped in
                // Inside and the receiver wrapped in Own.
                return with;
            });

            // Full text is returned with its original trivia.
            return rewritten.ToFullString();
        }
    }
}
