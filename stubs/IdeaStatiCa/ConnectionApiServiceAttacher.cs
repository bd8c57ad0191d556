// Stand-in for IDEA StatiCa's Connection API service attacher: plain behaviour so the helper's code runs here.
using IdeaStatiCa.ConnectionApi.Api;

namespace IdeaStatiCa.ConnectionApi;

/// <summary>
/// Attaches to the service at a base URL (a local default when none is given). The service is
/// held in this process, one per address; no network connection is opened.
/// </summary>
public class ConnectionApiServiceAttacher(string? baseUrl)
{
    const string DefaultUrl = "http://localhost:5000/";

    public Task<IConnectionApiClient> CreateApiClient()
    {
        var address = string.IsNullOrWhiteSpace(baseUrl) ? DefaultUrl : baseUrl;
        if (!Uri.TryCreate(address, UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            throw new ApiException(0, $"'{address}' is not an http(s) address of IDEA StatiCa's service.");
        return Task.FromResult<IConnectionApiClient>(new ConnectionApiClient(ConnectionService.At(url)));
    }
}

/// <summary>An error reply of the service: an HTTP-style status and its message.</summary>
public class ApiException(int errorCode, string message) : Exception(message)
{
    public int ErrorCode { get; } = errorCode;
}
