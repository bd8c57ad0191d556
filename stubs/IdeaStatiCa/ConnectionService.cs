// Stand-in for IDEA StatiCa's Connection API service: plain behaviour so the helper's code runs here.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using IdeaRS.OpenModel;
using IdeaStatiCa.Api.Connection.Model;

namespace IdeaStatiCa.ConnectionApi.Api;

/// <summary>
/// The service's open projects, in memory. A saved project is a JSON document:
/// { "format": "ixtavex-idea-stand-in-project", "version": 1, "name": ..., "countryCode": ...,
///   "connections": [ { "id": 1, "name": ... }, ... ] }.
/// </summary>
sealed class ConnectionService : IProjectApi, IConnectionApi, IReportApi
{
    const string Format = "ixtavex-idea-stand-in-project";
    static readonly ConcurrentDictionary<string, ConnectionService> ByUrl = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// No request is ever sent in this stub: each URL maps to one in-memory service for the whole
    /// process, unlike the real client, which calls the service running at that URL.
    /// </summary>
    public static ConnectionService At(Uri url) => ByUrl.GetOrAdd(url.AbsoluteUri, _ => new ConnectionService());

    sealed record Project(string Name, CountryCode Code, List<ConConnection> Connections);

    readonly Dictionary<Guid, Project> _projects = new();

    public async Task<ConProject> OpenProjectAsync(string path)
    {
        // Only the JSON layout described above is read in this stub; a project file saved by IDEA
        // StatiCa itself fails with a 400 error.
        if (!File.Exists(path))
            throw new ApiException(404, $"Project file '{path}' was not found.");
        string text;
        try { text = await File.ReadAllTextAsync(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new ApiException(500, $"Project file '{path}' could not be read: {e.Message}"); }
        return Add(Read(text, path));
    }

    public Task<ConProject> CreateProjectAsync(ConProjectData data)
    {
        if (data.CountryCode == default || !Enum.IsDefined(data.CountryCode))
            throw new ApiException(400, $"'{data.CountryCode}' is not a design code.");
        return Task.FromResult(Add(new Project(data.Name ?? "", data.CountryCode, new List<ConConnection>())));
    }

    public async Task SaveProjectAsync(Guid projectId, string path)
    {
        var project = Get(projectId);
        var json = new JsonObject
        {
            ["format"] = Format,
            ["version"] = 1,
            ["name"] = project.Name,
            ["countryCode"] = project.Code.ToString(),
            ["connections"] = new JsonArray(project.Connections
                .Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name }).ToArray()),
        };
        try { await File.WriteAllTextAsync(path, json.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new ApiException(500, $"Project could not be saved to '{path}': {e.Message}"); }
    }

    public Task CloseProjectAsync(Guid projectId)
    {
        lock (_projects)
            if (!_projects.Remove(projectId))
                throw new ApiException(404, $"No open project {projectId}.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only Id and Name are filled in on the returned connections in this stub; the service's other
    /// connection data is left at its defaults.
    /// </summary>
    public Task<List<ConConnection>> GetConnectionsAsync(Guid projectId) =>
        Task.FromResult(Get(projectId).Connections.Select(c => new ConConnection { Id = c.Id, Name = c.Name }).ToList());

    /// <summary>
    /// The report in this stub holds only the project name, connection name, design code and a
    /// generated picture. It has none of the connection's design checks that IDEA StatiCa's report
    /// contains.
    /// </summary>
    public Task<ApiResponse> GenerateHtmlZipWithHttpInfoAsync(Guid projectId, int connectionId, string contentType)
    {
        if (contentType is not ("application/octet-stream" or "application/zip"))
            throw new ApiException(406, $"The report cannot be sent as '{contentType}'.");
        var project = Get(projectId);
        var con = project.Connections.FirstOrDefault(c => c.Id == connectionId)
            ?? throw new ApiException(404, $"Project {projectId} has no connection {connectionId}.");

        var picture = $"connection-{con.Id}.png";
        var name = WebUtility.HtmlEncode(con.Name);
        var html = $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Connection {con.Id} {name}</title></head>\n" +
            $"<body><h1>{WebUtility.HtmlEncode(project.Name)}: connection {con.Id} {name}</h1>\n" +
            $"<p>Design code: {project.Code}</p>\n<img src=\"{picture}\" width=\"64\" height=\"64\" alt=\"{name}\">\n</body></html>\n";
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            using (var s = archive.CreateEntry("report.html").Open())
                s.Write(Encoding.UTF8.GetBytes(html));
            using (var s = archive.CreateEntry(picture).Open())
                s.Write(Png.ForConnection(con.Id));
        }
        return Task.FromResult(new ApiResponse(zip.ToArray()));
    }

    ConProject Add(Project project)
    {
        var id = Guid.NewGuid();
        lock (_projects) _projects[id] = project;
        return new ConProject { ProjectId = id };
    }

    Project Get(Guid projectId)
    {
        lock (_projects)
            return _projects.TryGetValue(projectId, out var project)
                ? project
                : throw new ApiException(404, $"No open project {projectId}.");
    }

    static Project Read(string text, string path)
    {
        ApiException Bad(string why) => new(400, $"'{path}' is not an IDEA StatiCa project file: {why}.");
        JsonObject json;
        try { json = JsonNode.Parse(text) as JsonObject ?? throw Bad("not a JSON object"); }
        catch (JsonException e) { throw Bad(e.Message.TrimEnd('.')); }
        try
        {
            if ((string?)json["format"] != Format) throw Bad("no format marker");
            if ((int?)json["version"] != 1) throw Bad("unknown version");
            var name = (string?)json["name"] ?? throw Bad("no name");
            if (!Enum.TryParse((string?)json["countryCode"], out CountryCode code) || code == default || !Enum.IsDefined(code))
                throw Bad("no design code");
            var connections = (json["connections"] as JsonArray ?? throw Bad("no connections"))
                .Select(c => new ConConnection
                {
                    Id = (int?)c?["id"] ?? throw Bad("a connection without id"),
                    Name = (string?)c?["name"] ?? throw Bad("a connection without name"),
                }).ToList();
            if (connections.Select(c => c.Id).Distinct().Count() != connections.Count)
                throw Bad("two connections with one id");
            return new Project(name, code, connections);
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException)
        { throw Bad(e.Message.TrimEnd('.')); } // a value of the wrong JSON kind
    }
}
