// Общая часть замен-серверов в stubs/: HTTP-сервер на loopback (свободный порт или заданный);
// каждый запрос отвечается своей задачей, пока сервер не закрыт.
using System.Net;
using System.Net.Sockets;

namespace Loopback;

public sealed class LoopbackListener : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerContext, Task> _answer;

    /// <param name="port">0 — свободный порт.</param>
    public LoopbackListener(Func<HttpListenerContext, Task> answer, string host = "127.0.0.1", int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        _answer = answer;
        Url = $"http://{host}:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Корень сервера, без «/» в конце.</summary>
    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => _answer(context));
        }
    }

    public void Dispose() => _listener.Close();
}
