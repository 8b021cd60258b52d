// Замена сайта обновлений для тестов и проб: раздаёт по HTTP на loopback файлы папки — каталог на канал
// (<адрес>/<канал>/<файл>), как выложен сайт: список версий, его подпись и пакеты.
using System.Net;
using Loopback;

namespace UpdateSite;

public sealed class UpdateSite : IDisposable
{
    private readonly string _folder;
    private readonly LoopbackListener _http;

    public UpdateSite(string folder)
    {
        _folder = Path.GetFullPath(folder);
        _http = new(ServeFileAsync);
    }

    public string Url => _http.Url;

    private async Task ServeFileAsync(HttpListenerContext context)
    {
        var file = Path.GetFullPath(Path.Combine(_folder, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
        if (file.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(file))
            await context.Response.OutputStream.WriteAsync(await File.ReadAllBytesAsync(file));
        else
            context.Response.StatusCode = 404;
        context.Response.Close();
    }

    public void Dispose() => _http.Dispose();
}
