// Замена приёмника отчётов об ошибках для тестов и проб: HTTP на loopback. Принимает POST с отчётом в JSON
// и хранит присланное как есть — чтобы было видно, что именно покинуло машину.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ErrorReports;

public sealed class ErrorReports : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly List<JsonObject> _received = [];
    private readonly Lock _lock = new();

    public ErrorReports()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        Url = root + "api/errors";
        _listener.Prefixes.Add(root);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    /// <summary>Принятые отчёты, как они пришли.</summary>
    public IReadOnlyList<JsonObject> Received { get { lock (_lock) return [.. _received]; } }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var report = context.Request.HttpMethod == "POST" ? JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject : null;
            if (report is null) context.Response.StatusCode = 400;
            else lock (_lock) _received.Add(report);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
