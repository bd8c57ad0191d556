/*
 * Keeps a JSON note per process in a shared folder that lists this program's name, port, process
 * id and open files. Start stores the program name and an open-files callback, writes the first
 * note and deletes it at process exit. Update rewrites the note as files change. Start must run
 * before Update, which calls the stored callback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Ixtavex.Core {
public static class CheckIn {
  /// <summary>
  /// The IXTAVEX_WINDOWS variable, when set, replaces the default folder under local application
  /// data.
  /// </summary>
  public static string Folder { get; } = Environment.GetEnvironmentVariable("IXTAVEX_WINDOWS") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtavex", "windows");
  public static int Pid { get; set; } = Process.GetCurrentProcess().Id;
  private static string Note => Path.Combine(Folder, $"{Pid}.json");

  private static string _program = "";
  private static System.Func<System.Collections.Generic.IEnumerable<string>>? _openFiles = null;
  public static void Start(string program, System.Func<System.Collections.Generic.IEnumerable<string>> openFiles) {
    _program = program;
    _openFiles = openFiles;
    System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Stop();
    Update();
  }

  public static void Stop() {
    // Errors are logged instead of thrown because this also runs from the ProcessExit handler.
    try { File.Delete(Note); } catch (System.Exception e) { PluginLog.Error("check-in note not deleted", e); }
  }

  public static void Update(string? closing = null) {
    try {
      Directory.CreateDirectory(Folder);
      var tmp = Note + ".tmp";
      // Empty names and the file being closed are dropped; the closing match ignores case.
      var now = _openFiles!().Where(f => f != "" && !System.String.Equals(f, closing, System.StringComparison.OrdinalIgnoreCase)).ToList();
      // Rooted paths go to files and other names go to virtualFiles, but a name like "a:b" appears
      // in neither; chatGateway is filled only when IXTAVEX_PORT is set.
      File.WriteAllText(tmp, JsonSerializer.Serialize(new {
        program = _program,
        port = PluginRuntime.Port,
        pid = Pid,
        files = now.Where(Path.IsPathRooted).ToList(),
        virtualFiles = now.Where(f => !Path.IsPathRooted(f) && !f.Contains(':')).ToList(),
        chatGateway = Environment.GetEnvironmentVariable("IXTAVEX_PORT") == null ? null : Environment.GetEnvironmentVariable("IXTAVEX_CHAT"),
      }));
      // The note is written to a temporary file and then swapped in whole, not written in place.
      if (File.Exists(Note)) File.Replace(tmp, Note, null); else File.Move(tmp, Note);
    } catch (System.Exception e) { PluginLog.Error("check-in note not written", e); }
  }
}
}
