// Замена Яндекса для тестов и проб: вход устройства по коду (oauth.yandex.ru: /device/code, /token) и REST API
// Яндекс Диска (/v1/disk/resources: папки, ссылки на загрузку и скачивание, список, удаление), HTTP на loopback.
// Файлы и папки хранятся в памяти; пускает только с выданным ею ключом.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Loopback;

namespace YandexDisk;

public sealed class YandexDisk : IDisposable
{
    private readonly Dictionary<string, (string UserCode, bool Allowed)> _devices = [];
    private readonly HashSet<string> _tokens = [], _refresh = [], _folders = [];
    private readonly Dictionary<string, (byte[] Data, DateTime Created)> _files = [];
    private readonly Lock _lock = new();
    private readonly LoopbackListener _http;

    public YandexDisk() => _http = new(AnswerAsync);

    /// <summary>Адрес входа (вместо https://oauth.yandex.ru).</summary>
    public string Url => _http.Url;

    /// <summary>Адрес API Диска (вместо https://cloud-api.yandex.net/v1/disk).</summary>
    public string DiskApi => Url + "/v1/disk";

    /// <summary>Файлы на Диске: путь → размер.</summary>
    public IReadOnlyDictionary<string, long> Files { get { lock (_lock) return _files.ToDictionary(f => f.Key, f => (long)f.Value.Data.Length); } }

    /// <summary>Человек ввёл код на странице Яндекса и разрешил доступ.</summary>
    public void Allow(string userCode)
    {
        lock (_lock)
            foreach (var device in _devices.Where(d => d.Value.UserCode == userCode).ToList())
                _devices[device.Key] = (userCode, true);
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        var path = request.QueryString["path"] ?? "";
        byte[]? raw = null;
        JsonObject? answer;
        lock (_lock)
        {
            // Unlike Yandex Disk, creating a folder here needs no existing parent, and deleting a
            // folder removes only that exact path, while files and folders under it stay.
            var route = request.HttpMethod + " " + request.Url!.AbsolutePath;
            if (route is "POST /device/code" or "POST /token") answer = null;
            else if (route.Contains("/v1/disk/") && !_tokens.Contains(request.Headers["Authorization"]?.Replace("OAuth ", "") ?? ""))
                answer = Fail(response, 401, "Не авторизован.");
            else answer = route switch
            {
                "PUT /v1/disk/resources" => _folders.Add(path) ? Done(response, 201) : Fail(response, 409, "Папка уже есть."),
                "GET /v1/disk/resources" => List(response, path),
                "DELETE /v1/disk/resources" => _files.Remove(path) | _folders.Remove(path) ? Done(response, 204) : Fail(response, 404, "Не найдено."),
                "GET /v1/disk/resources/upload" => new() { ["href"] = $"{Url}/file?path={Uri.EscapeDataString(path)}" },
                "GET /v1/disk/resources/download" => _files.ContainsKey(path)
                    ? new() { ["href"] = $"{Url}/file?path={Uri.EscapeDataString(path)}" } : Fail(response, 404, "Не найдено."),
                "GET /file" => _files.TryGetValue(path, out var file) ? Raw(file.Data, out raw) : Fail(response, 404, "Не найдено."),
                "PUT /file" => null,
                _ => Fail(response, 404, "Нет такого адреса."),
            };
        }
        if (answer is null) answer = await ReceiveAsync(request, response, path);
        await response.OutputStream.WriteAsync(raw ?? Encoding.UTF8.GetBytes(answer.ToJsonString()));
        response.Close();
    }

    private static JsonObject Raw(byte[] data, out byte[] raw)
    {
        raw = data;
        return [];
    }

    private static JsonObject Done(HttpListenerResponse response, int status)
    {
        response.StatusCode = status;
        return [];
    }

    private static JsonObject Fail(HttpListenerResponse response, int status, string message)
    {
        response.StatusCode = status;
        return new() { ["message"] = message, ["error"] = "Error" };
    }

    private JsonObject List(HttpListenerResponse response, string folder)
    {
        // Only folders can be listed here, so a file's path gives 404, and every child comes back
        // in one answer; Yandex Disk also describes a file at the path and pages lists by limit
        // and offset.
        if (!_folders.Contains(folder) && folder != "app:/") return Fail(response, 404, "Не найдено.");
        var inside = folder.TrimEnd('/') + "/";
        static string Name(string p) => p[(p.LastIndexOf('/') + 1)..];
        var items = _folders.Where(f => f.StartsWith(inside) && !f[inside.Length..].Contains('/'))
            .Select(f => (JsonNode)new JsonObject { ["name"] = Name(f), ["type"] = "dir" })
            .Concat(_files.Where(f => f.Key.StartsWith(inside) && !f.Key[inside.Length..].Contains('/'))
                .Select(f => (JsonNode)new JsonObject
                {
                    ["name"] = Name(f.Key), ["type"] = "file", ["size"] = f.Value.Data.Length, ["created"] = f.Value.Created.ToString("O"),
                }));
        return new() { ["_embedded"] = new JsonObject { ["items"] = new JsonArray([.. items]) } };
    }

    /// <summary>Вход по коду устройства и загрузка файла: здесь читается тело запроса.</summary>
    private async Task<JsonObject> ReceiveAsync(HttpListenerRequest request, HttpListenerResponse response, string path)
    {
        using var buffer = new MemoryStream();
        await request.InputStream.CopyToAsync(buffer);
        lock (_lock)
        {
            if (request.Url!.AbsolutePath == "/file")
            {
                // Any path gets an upload link, and the upload replaces an existing file; Yandex
                // Disk refuses the link for an existing path with 409 unless overwrite is true.
                _files[path] = (buffer.ToArray(), DateTime.UtcNow);
                return Done(response, 201);
            }
            var form = System.Web.HttpUtility.ParseQueryString(Encoding.UTF8.GetString(buffer.ToArray()));
            if (request.Url.AbsolutePath == "/device/code")
            {
                var device = Guid.NewGuid().ToString("N");
                var user = Random.Shared.Next(100000, 999999).ToString();
                _devices[device] = (user, false);
                return new() { ["device_code"] = device, ["user_code"] = user, ["verification_url"] = Url + "/device", ["interval"] = 1, ["expires_in"] = 300 };
            }
            var known = form["grant_type"] switch
            {
                "device_code" => _devices.TryGetValue(form["code"] ?? "", out var d) ? d.Allowed ? (bool?)true : false : null,
                "refresh_token" => _refresh.Contains(form["refresh_token"] ?? "") ? true : null,
                _ => null,
            };
            if (known is not true)
            {
                response.StatusCode = 400;
                return new() { ["error"] = known is false ? "authorization_pending" : "invalid_grant" };
            }
            var token = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            _refresh.Add(refresh);
            return new() { ["access_token"] = token, ["refresh_token"] = refresh, ["expires_in"] = 31536000 };
        }
    }

    public void Dispose() => _http.Dispose();
}
