// Замена сайта обновлений для тестов и проб: раздаёт по HTTP на loopback файлы папки — каталог на канал
// (<адрес>/<канал>/<файл>), как выложен сайт: список версий, его подпись и пакеты.
using System.Net;
using System.Net.Sockets;

namespace UpdateSite;

public sealed class UpdateSite : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _folder;

    public UpdateSite(string folder)
    {
        _folder = Path.GetFullPath(folder);
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var file = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
            if (file.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(file))
                await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
