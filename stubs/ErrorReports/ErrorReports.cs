// Замена приёмника отчётов об ошибках для тестов и проб: HTTP на loopback. Принимает POST с отчётом в JSON
// и хранит присланное как есть — чтобы было видно, что именно покинуло машину.
using System.Net;
using System.Text;
using Loopback;
using System.Text.Json.Nodes;

namespace ErrorReports;

public sealed class ErrorReports : IDisposable
{
    private readonly List<JsonObject> _received = [];
    private readonly Lock _lock = new();
    private readonly LoopbackListener _http;

    public ErrorReports() => _http = new(ReceiveAsync);

    public string Url => _http.Url + "/api/errors";

    /// <summary>Принятые отчёты, как они пришли.</summary>
    public IReadOnlyList<JsonObject> Received { get { lock (_lock) return [.. _received]; } }

    private async Task ReceiveAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var report = context.Request.HttpMethod == "POST" ? JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject : null;
        if (report is null) context.Response.StatusCode = 400;
        else lock (_lock) _received.Add(report);
        context.Response.Close();
    }

    public void Dispose() => _http.Dispose();
}
