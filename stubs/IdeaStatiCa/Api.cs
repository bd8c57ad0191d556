// Stand-in for IDEA StatiCa's Connection API client: plain behaviour so the helper's code runs here.
using IdeaStatiCa.Api.Connection.Model;

namespace IdeaStatiCa.ConnectionApi.Api;

/// <summary>The client of one attached service, by area.</summary>
public interface IConnectionApiClient
{
    IProjectApi Project { get; }
    IConnectionApi Connection { get; }
    IReportApi Report { get; }
}

public interface IProjectApi
{
    Task<ConProject> OpenProjectAsync(string path);
    Task<ConProject> CreateProjectAsync(ConProjectData data);
    Task SaveProjectAsync(Guid projectId, string path);
    Task CloseProjectAsync(Guid projectId);
}

public interface IConnectionApi
{
    Task<List<ConConnection>> GetConnectionsAsync(Guid projectId);
}

public interface IReportApi
{
    /// <summary>The report of one connection as a zip; the reply's Data holds its bytes.</summary>
    Task<ApiResponse> GenerateHtmlZipWithHttpInfoAsync(Guid projectId, int connectionId, string contentType);
}

/// <summary>A reply with its body.</summary>
public class ApiResponse(object data)
{
    public object Data { get; } = data;
}

sealed class ConnectionApiClient(ConnectionService service) : IConnectionApiClient
{
    public IProjectApi Project => service;
    public IConnectionApi Connection => service;
    public IReportApi Report => service;
}
