using System.IO.Compression;
using System.Text.Json.Nodes;
using Ixtavex.Core;
using IdeaRS.OpenModel;
using IdeaStatiCa.Api.Connection.Model;
using IdeaStatiCa.ConnectionApi;
using IdeaStatiCa.ConnectionApi.Api;

namespace Ixtavex.Idea;

/// <summary>
/// What IDEA's helper does with a request: each command is sent to the one API connection,
/// and each command's contract is read from its parameters.
/// </summary>
public static class CommandDispatcher
{
    /// <summary>
    /// Namespaces scripts get by default.
    /// </summary>
    static readonly string[] Usings = new[]
    {
        "System", "System.Linq", "System.Collections.Generic", "System.Text",
        "System.Threading.Tasks", "IdeaStatiCa.Api.Connection.Model", "IdeaStatiCa.ConnectionApi"
    };

    /// <summary>
    /// One executor for the helper's life, so every script runs with ScriptContext as its globals
    /// and the usings above; "IDEA" is passed through as it stands.
    /// </summary>
    static readonly RoslynExecutor Roslyn = new(typeof(ScriptContext), Usings, "IDEA");

    public static async Task<object?> DispatchAsync(
        string method, JsonObject parameters, CancellationToken cancellationToken)
    {
        // Each arm is awaited in turn, so only the named command runs; an unknown name throws
        // before any state is touched.
        return method switch
        {
            "executeCode" => await ExecuteCodeAsync(parameters, cancellationToken),
            "getIdeaHealth" => new
            {
                Implementation = "IDEA StatiCa",
                Port = PluginRuntime.Port,
                // A closed project is named by none: closing leaves _active as it was.
                Open = _active is { } open && Projects.ContainsKey(open) ? open : null
            },
            "openProject" => await OpenAsync(Full(parameters)),
            "newProject" => await NewAsync(Full(parameters), PluginRuntime.GetRequiredString(parameters, "code")),
            "saveProject" => await SaveAsync(Full(parameters)),
            "closeProject" => await CloseAsync(Full(parameters)),
            "capture" => await CaptureAsync(PluginRuntime.GetOptionalInt(parameters, "connection")),
            "describeType" => TypeDescriber.Describe(
                PluginRuntime.GetRequiredString(parameters, "type"),
                PluginRuntime.GetOptionalString(parameters, "filter")),
            _ => throw new JsonRpcDispatchException("IDEA.INVALID_INPUT",
                $"Unknown method '{method}'. Available: executeCode, getIdeaHealth, openProject, " +
                "newProject, saveProject, closeProject, capture, describeType"),
        };
    }

    /// <summary>
    /// Full paths, so that a document is named the same whichever way a caller spells its path.
    /// </summary>
    static string Full(JsonObject parameters) =>
        Path.GetFullPath(PluginRuntime.GetRequiredString(parameters, "path"));

    /// <summary>
    /// The API connection to IDEA's service: null until the helper has attached to it.
    /// </summary>
    public static IConnectionApiClient? Client;

    /// <summary>
    /// Open documents, by the path a caller names them with, to IDEA's id for the project.
    /// </summary>
    public static readonly Dictionary<string, Guid> Projects = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The document the next command runs on: the last one opened or created.</summary>
    static string? _active;

    /// <summary>
    /// A copy of the keys, so the check-in can enumerate them while a later command opens or closes
    /// a project.
    /// </summary>
    public static IEnumerable<string> OpenFiles() => Projects.Keys.ToList();

    /// <summary>
    /// The document to act on: the active one, which must still be open.
    /// </summary>
    public static string Active()
    {
        // Closing the active document leaves _active set to a path no longer in Projects, so both
        // tests are needed.
        if (_active is null || !Projects.ContainsKey(_active))
            throw new JsonRpcDispatchException(
                "IDEA.NO_DOCUMENT", "No .ideaCon is open in IDEA StatiCa's service.");
        return _active;
    }

    /// <summary>
    /// Documents a script has changed but no save has written.
    /// </summary>
    static readonly HashSet<string> Changed = new(StringComparer.OrdinalIgnoreCase);

    static async Task<object> ExecuteCodeAsync(JsonObject parameters, CancellationToken cancellationToken)
    {
        // The script is fenced before the active document is checked, so a request with no open
        // document still fails with NO_DOCUMENT after its code is read.
        var code = ScriptSandbox.Fence(PluginRuntime.GetRequiredString(parameters, "code"), parameters);
        var timeoutS = PluginRuntime.GetOptionalDouble(parameters, "timeoutS");
        // Zero, negative or absent timeoutS all mean no timeout, not an instant one.
        var timeout = timeoutS is > 0 ? TimeSpan.FromSeconds(timeoutS.Value) : (TimeSpan?)null;
        var document = Active();
        // The document is marked changed before the script runs, so a script that throws partway
        // still counts as a change and the next save writes it; only readOnly true skips this.
        if (PluginRuntime.GetOptionalBool(parameters, "readOnly") is not true)
            Changed.Add(document);

        return await Roslyn.ExecuteAsync(code, new ScriptContext(), cancellationToken, timeout);
    }

    static async Task<object> OpenAsync(string path)
    {
        // Opening a path already open only makes it active again, so the service never holds two
        // projects for one file.
        if (!Projects.ContainsKey(path))
        {
            var project = await Client!.Project.OpenProjectAsync(path);
            Projects[path] = project.ProjectId;
            CheckIn.Update();
        }
        _active = path;
        return new { File = path };
    }

    /// <summary>
    /// Creates a project with the design code it will be checked to, and saves it. The code is
    /// IDEA's, one of <see cref="CountryCode"/>'s names other than the first.
    /// </summary>
    static async Task<object> NewAsync(string path, string code)
    {
        // default is the first name, which is refused as a design code, so an unset or zero code
        // never creates a project; "1" parses too when it names a member.
        if (!Enum.TryParse(code, ignoreCase: true, out CountryCode design) || design == default || !Enum.IsDefined(design))
            throw new JsonRpcDispatchException("IDEA.INVALID_INPUT",
                $"No design code '{code}'. One of: " +
                string.Join(", ", Enum.GetNames<CountryCode>().Skip(1)));

        var project = await Client!.Project.CreateProjectAsync(new ConProjectData
        {
            Name = Path.GetFileNameWithoutExtension(path),
            CountryCode = design,
        });
        // Registered and made active before the save, since SaveAsync looks the path up in
        // Projects; a project already open on the path is closed in the service first.
        if (Projects.TryGetValue(path, out var old))
            await Client.Project.CloseProjectAsync(old);
        Projects[path] = project.ProjectId;
        _active = path;
        Changed.Add(path); // the project exists only in this service until it is saved
        await SaveAsync(path);
        CheckIn.Update();
        return new { File = path };
    }

    /// <summary>
    /// Writes what changed to the file, through a "ixtavex-tmp" file that is then moved over it.
    /// </summary>
    static async Task<object> SaveAsync(string path)
    {
        // Only paths opened or created here can be saved; a path differing only by case matches.
        if (!Projects.TryGetValue(path, out var id))
            throw new JsonRpcDispatchException("IDEA.NO_DOCUMENT", $"{path} is not open in IDEA StatiCa's service.");

        // A save with nothing changed writes nothing and reports Saved false.
        var changed = Changed.Contains(path);
        if (changed)
        {
            // A fresh name per save.
            var tmp = $"{path}.{Guid.NewGuid():N}.ixtavex-tmp";
            // The service writes to the temporary file first, so a failed write leaves the old
            // file whole; the move then replaces it, and Changed is cleared only once both
            // succeed.
            await Client!.Project.SaveProjectAsync(id, tmp);
            File.Move(tmp, path, overwrite: true);
            Changed.Remove(path);
        }
        return new { Saved = changed, File = path };
    }

    /// <summary>
    /// Closes a project and forgets whatever changes to it were not saved.
    /// </summary>
    static async Task<object> CloseAsync(string path)
    {
        // Closing a path that is not open still succeeds and reports Closed true.
        if (Projects.Remove(path, out var id))
            await Client!.Project.CloseProjectAsync(id);
        Changed.Remove(path);
        CheckIn.Update();
        return new { Closed = true };
    }

    /// <summary>
    /// The PNG of one of the open document's connections, taken from IDEA's report of it.
    /// null picks the first connection.
    /// </summary>
    static async Task<object> CaptureAsync(int? connection)
    {
        // An unnamed connection with none in the project, and a named one that is missing, both
        // end in NOT_FOUND; the latter lists each id with its name.
        var id = Projects[Active()];
        var connections = await Client!.Connection.GetConnectionsAsync(id);
        var con = (connection is { } wanted
                ? connections.FirstOrDefault(c => c.Id == wanted)
                : connections.FirstOrDefault())
            ?? throw new JsonRpcDispatchException("IDEA.NOT_FOUND",
                connection is { } missing
                    ? $"No connection {missing}; there are {string.Join(", ", connections.Select(c => $"{c.Id} {c.Name}"))}."
                    : "The project has no connection to picture.");

        // The report comes as a zip whose pictures are PNG entries.
        var reply = await Client.Report.GenerateHtmlZipWithHttpInfoAsync(
            id, con.Id, "application/octet-stream");
        // The whole zip is held in memory; the entry stream is read into a second buffer before
        // the archive is disposed.
        using var zip = new ZipArchive(new MemoryStream((byte[])reply.Data));
        var entry = zip.Entries
                .Where(e => e.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                // The largest picture is taken.
                .OrderByDescending(e => e.Length)
                .FirstOrDefault()
            ?? throw new JsonRpcDispatchException("IDEA.CAPTURE_FAILED",
                "IDEA StatiCa's report of the connection held no picture.");
        using var bytes = new MemoryStream();
        await using (var entryStream = entry.Open()) await entryStream.CopyToAsync(bytes);
        // The picture goes back as base64 text inside the JSON reply.
        return new { Name = con.Name, Png = Convert.ToBase64String(bytes.ToArray()) };
    }
}

/// <summary>
/// Globals for scripts executed against IDEA's service: the one API connection, and the open
/// document's id.
/// </summary>
public class ScriptContext : IScriptCancellation
{
    public CancellationToken Cancellation { private get; set; }
    /// <summary>
    /// Scripts may poll Cancelled or call ThrowIfCancelled; the token itself can be set but not
    /// read back.
    /// </summary>
    public bool Cancelled => Cancellation.IsCancellationRequested;
    public void ThrowIfCancelled() => Cancellation.ThrowIfCancellationRequested();

    /// <summary>
    /// Read on each use, so a script sees the client attached at start-up.
    /// </summary>
    public IConnectionApiClient Client => CommandDispatcher.Client!;

    /// <summary>The open document's id.</summary>
    public Guid ProjectId => CommandDispatcher.Projects[CommandDispatcher.Active()];

    /// <summary>
    /// Script output goes to the process's standard output.
    /// </summary>
    public void Say(string text) => Console.WriteLine(text);
}
