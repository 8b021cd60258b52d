using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace VelvoRix.Services.Cloud;

/// <summary>
/// Яндекс Диск по REST: создать папку копий, загрузить файл, вывесить список, убрать старое.
/// Только то, что нужно резервной копии.
///
/// Ссылки на загрузку и скачивание короткоживущие: на каждый шаг выписывается своя — загружать
/// копии больших баз долго, готовый адрес тем временем протухает.
/// </summary>
public sealed class YandexDiskClient(HttpClient http, string api = YandexDiskClient.Api)
{
    public const string Api = "https://cloud-api.yandex.net/v1/disk";

    /// <summary>Папка на диске (идемпотентно: уже есть — и ладно).</summary>
    public async Task EnsureFolderAsync(string token, string path, CancellationToken cancel = default)
    {
        using var response = await SendAsync(HttpMethod.Put, token,
            $"/resources?path={Uri.EscapeDataString(path)}", cancel);
        if (response.StatusCode != HttpStatusCode.Conflict)   // 409 — папка уже есть
            await EnsureAsync(response, cancel);
    }

    /// <summary>Файл из локального в папку Яндекс Диска.</summary>
    public async Task UploadAsync(string token, string path, string localFile,
        CancellationToken cancel = default)
    {
        string url;
        // The first request only obtains a short-lived upload address. The file body goes in a
        // second request.
        using (var link = await SendAsync(HttpMethod.Get, token,
            $"/resources/upload?path={Uri.EscapeDataString(path)}&overwrite=true", cancel))
        {
            await EnsureAsync(link, cancel);
            await using var stream = await link.Content.ReadAsStreamAsync(cancel);
            url = (await System.Text.Json.JsonSerializer.DeserializeAsync<Link>(stream, cancellationToken: cancel))
                ?.Href ?? throw new ServiceException("Яндекс Диск не дал адрес для загрузки.");
        }

        // Сам файл — на тот самый адрес, без нашего заголовка входа (он уже в адресе).
        await using var file = File.OpenRead(localFile);
        // Built directly rather than through SendAsync, so no OAuth header is attached to the
        // upload address.
        using var put = new HttpRequestMessage(HttpMethod.Put, url) { Content = new StreamContent(file) };
        put.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await http.SendAsync(put, cancel);
        await EnsureAsync(response, cancel);
    }

    /// <summary>Файлы резервных копий в папке, без вложенного: копия — один файл.</summary>
    public async Task<List<YandexFile>> ListAsync(string token, string folder,
        CancellationToken cancel = default) =>
        [.. (await ItemsAsync(token, folder, cancel)).Where(i => i.Type == "file")
            .Select(i => new YandexFile(i.Name!, i.Size ?? 0,
                i.Created?.LocalDateTime ?? DateTime.MinValue))];

    /// <summary>Папки в папке — на разбор архива резервных копий (папка → папка).</summary>
    public async Task<List<string>> FoldersAsync(string token, string folder,
        CancellationToken cancel = default) =>
        [.. (await ItemsAsync(token, folder, cancel)).Where(i => i.Type == "dir").Select(i => i.Name!)];

    /// <summary>
    /// Файл с Яндекс Диска на диск: по готовой короткоживущей ссылке, и не в обычный файл, а
    /// во временный соседний — только после полной загрузки он занимает место нужного. Оборвалось
    /// в середине — под нормальным именем не останется огрызка, по которому базу не восстановить.
    /// </summary>
    public async Task DownloadAsync(string token, string path, string localFile,
        CancellationToken cancel = default)
    {
        string url;
        using (var link = await SendAsync(HttpMethod.Get, token,
            $"/resources/download?path={Uri.EscapeDataString(path)}", cancel))
        {
            await EnsureAsync(link, cancel);
            await using var stream = await link.Content.ReadAsStreamAsync(cancel);
            url = (await System.Text.Json.JsonSerializer.DeserializeAsync<Link>(stream, cancellationToken: cancel))
                ?.Href ?? throw new ServiceException("Яндекс Диск не дал адрес для скачивания.");
        }

        // На саму загрузку файла вход больше не нужен — ссылка уже выдана.
        var partial = localFile + ".downloading";
        // ResponseHeadersRead streams the body to disk instead of buffering the whole backup in
        // memory.
        using (var file = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
        {
            await EnsureAsync(file, cancel);
            // File.Create truncates any partial file left by an earlier interrupted download.
            await using var output = File.Create(partial);
            await file.Content.CopyToAsync(output, cancel);
        }
        // This runs after the using block has closed the output file. The move overwrites an
        // existing localFile.
        File.Move(partial, localFile, true);
    }

    private async Task<List<Item>> ItemsAsync(string token, string folder, CancellationToken cancel)
    {
        using var response = await SendAsync(HttpMethod.Get, token,
            $"/resources?path={Uri.EscapeDataString(folder)}&limit=1000" +
            "&fields=_embedded.items.name,_embedded.items.size,_embedded.items.created,_embedded.items.type",
            cancel);
        if (response.StatusCode == HttpStatusCode.NotFound) return [];   // папки ещё нет — просто пусто
        await EnsureAsync(response, cancel);
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        var resource = await System.Text.Json.JsonSerializer.DeserializeAsync<Resource>(stream, cancellationToken: cancel);
        // Entries without a name are dropped, which is what lets callers use Name! safely.
        return [.. (resource?.Embedded?.Items ?? []).Where(i => i.Name is not null)];
    }

    public async Task DeleteAsync(string token, string path, CancellationToken cancel = default)
    {
        using var response = await SendAsync(HttpMethod.Delete, token,
            $"/resources?path={Uri.EscapeDataString(path)}&permanently=true", cancel);
        // Deleting a path that is already gone is not an error. permanently=true bypasses the
        // trash.
        if (response.StatusCode != HttpStatusCode.NotFound) await EnsureAsync(response, cancel);
    }

    private Task<HttpResponseMessage> SendAsync(HttpMethod method, string token, string pathAndQuery,
        CancellationToken cancel)
    {
        var request = new HttpRequestMessage(method, api + pathAndQuery);
        // Yandex expects the "OAuth" scheme for this token, not "Bearer".
        request.Headers.Authorization = new AuthenticationHeaderValue("OAuth", token);
        return http.SendAsync(request, cancel);
    }

    /// <summary>Ответ со своим пояснением — в тосте по-человечески, а не «ошибка 403».</summary>
    private static async Task EnsureAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        if (response.IsSuccessStatusCode) return;
        // A body that is not JSON leaves message null, and the status number is shown instead.
        string? message = null;
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancel);
            message = (await System.Text.Json.JsonSerializer
                .DeserializeAsync<ApiError>(stream, cancellationToken: cancel))?.Message;
        }
        catch (System.Text.Json.JsonException)
        {
        }

        // 401 and 403 get their own exception type so the caller can offer a fresh login instead
        // of a generic error.
        throw response.StatusCode switch
        {
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                new YandexAuthException("Яндекс Диск не пускает: вход устарел или доступ отозван — " +
                                        "войдите снова (Настройки → Резервные копии)."),
            HttpStatusCode.InsufficientStorage => new ServiceException("На Яндекс Диске нет места для копии."),
            _ => new ServiceException("Яндекс Диск ответил: " + (message ?? ((int)response.StatusCode).ToString())),
        };
    }

    private sealed class Link
    {
        [JsonPropertyName("href")] public string? Href { get; set; }
    }

    private sealed class Resource
    {
        [JsonPropertyName("_embedded")] public ResourceList? Embedded { get; set; }
    }

    private sealed class ResourceList
    {
        [JsonPropertyName("items")] public List<Item>? Items { get; set; }
    }

    private sealed class Item
    {
        [JsonPropertyName("name")] public string? Name { get; set; }
        [JsonPropertyName("type")] public string? Type { get; set; }
        [JsonPropertyName("size")] public long? Size { get; set; }
        [JsonPropertyName("created")] public DateTimeOffset? Created { get; set; }
    }

    private sealed class ApiError
    {
        [JsonPropertyName("message")] public string? Message { get; set; }
    }
}
