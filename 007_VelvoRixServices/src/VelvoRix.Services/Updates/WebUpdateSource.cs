/*
 * Serves Velopack's update source from a web site where each channel has its own folder.
 * GetReleaseFeed fetches the release list and its optional signature and hands both to
 * UpdateKeys.Checked, so nothing is parsed before the signature matches. DownloadReleaseEntry
 * streams one package to disk and reports progress. Both go through SendAsync, which adds the
 * version, check-in headers and caching rules, passes the response Date to realDate, and turns
 * HTTP and network failures into ServiceException messages.
 */
using System.Net;
using System.Net.Http.Headers;
using VelvoRix.Services.Licensing;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace VelvoRix.Services.Updates;

/// <summary>
/// Источник обновлений — сайт, где у каждого канала свой каталог
/// <c>&lt;адрес&gt;/&lt;канал&gt;/</c>. Никакой приёмки: канал отдаёт то, что выложено.
/// </summary>
public sealed class WebUpdateSource(HttpClient http, string baseUrl, string channel,
    string? version = null, CheckIn? checkIn = null, RealDate? realDate = null) : IUpdateSource
{
    /// <summary>Байты обновлений крупные — дольше обычного таймаута запроса программы.</summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Uses the shared client with a 30-minute timeout, so large packages are not cut off by a
    /// short request timeout.
    /// </summary>
    public WebUpdateSource(string baseUrl, string channel, string? version = null, CheckIn? checkIn = null,
        RealDate? realDate = null) : this(Shared, baseUrl, channel, version, checkIn, realDate)
    { }

    /// <summary>Адрес именно сайта: схема http(s), без смысла за <c>?</c>/<c>#</c>.</summary>
    public static string? Normalize(string? url)
    {
        // Returns null for relative addresses, other schemes, or any query or fragment.
        bool ok = Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "https" or "http"
            && uri.Query.Length == 0 && uri.Fragment.Length == 0;
        // Drops one or more trailing slashes, so SendAsync can join with "/" without doubling it.
        return ok ? uri!.GetLeftPart(UriPartial.Path).TrimEnd('/') : null;
    }

    /// <summary>
    /// The channel passed in by Velopack is ignored; requests use the channel given to the
    /// constructor.
    /// </summary>
    public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string ignored,
        Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        byte[] bytes;
        // Without optional, SendAsync either returns a response or throws, so the null-forgiving
        // operator holds.
        using (HttpResponseMessage feed = (await SendAsync(UpdateSignature.FeedFile, fresh: true, CancellationToken.None))!)
            bytes = await feed.Content.ReadAsByteArrayAsync();
        string? signature = null;
        // A missing .sig file (404) leaves signature null, and Checked then rejects the list as
        // unsigned rather than trusting it.
        using (HttpResponseMessage? sig = await SendAsync(UpdateSignature.FeedFile + UpdateSignature.Suffix,
                   fresh: true, CancellationToken.None, optional: true))
            if (sig is not null)
                signature = await sig.Content.ReadAsStringAsync();
        return UpdateKeys.Checked(bytes, signature);
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile,
        Action<int> progress, CancellationToken cancelToken = default)
    {
        using HttpResponseMessage response = (await SendAsync(releaseEntry.FileName, fresh: false, cancelToken))!;
        // Falls back to the asset's recorded Size when the server sends no Content-Length.
        long size = response.Content.Headers.ContentLength ?? releaseEntry.Size;
        try
        {
            await using var input = await response.Content.ReadAsStreamAsync(cancelToken);
            await using var output = File.Create(localFile);
            var buffer = new byte[81920];
            long done = 0;
            int shown = -1;
            int read;
            while ((read = await input.ReadAsync(buffer, cancelToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                done += read;
                // With size 1000 and 250 bytes written, percent is 25; an unknown or zero size
                // keeps it at 0.
                int percent = size > 0 ? (int)(done * 100 / size) : 0;
                // Reports only when the whole percent changes, not once per buffer.
                if (percent != shown) progress?.Invoke(shown = percent);
            }
        }
        catch (Exception e) when (e is IOException or HttpRequestException or TaskCanceledException && !cancelToken.IsCancellationRequested)
        {
            throw new ServiceException("Связь с сайтом обновлений прервалась во время скачивания — попробуйте ещё раз.", e);
        }
    }

    // HttpCompletionOption.ResponseHeadersRead: файлы велики, качать всё в память незачем.
    // optional — 404 означает «файла нет», а не дефект связи.
    private async Task<HttpResponseMessage?> SendAsync(string file, bool fresh, CancellationToken cancel, bool optional = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/{channel}/{Uri.EscapeDataString(file)}");
        if (version is not null)
            request.Headers.UserAgent.TryParseAdd($"VelvoRix/{version}");
        foreach ((string name, string value) in checkIn?.Headers() ?? [])
            request.Headers.TryAddWithoutValidation(name, value);
        // no-cache is sent only for the list and its signature, so a stale copy cannot hide a new
        // release; package files may still come from a cache.
        if (fresh) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        try
        {
            HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
            // The Date header is recorded before the status is checked, so error responses are
            // recorded too.
            if (response.Headers.Date is { } date) realDate?.Seen(date);        // линейка времени — заголовок ответа
            if (response.IsSuccessStatusCode) return response;
            HttpStatusCode status = response.StatusCode;
            // Failed responses are disposed here, because the caller gets either null or an
            // exception and never the response.
            response.Dispose();
            if (status == HttpStatusCode.NotFound && optional) return null;
            string why = status switch
            {
                HttpStatusCode.NotFound when file == UpdateSignature.FeedFile
                    => $"В канале «{channel}» на сайте обновлений пока нет версий.",
                HttpStatusCode.NotFound
                    => $"На сайте обновлений нет файла {file} — версию сейчас выкладывают, попробуйте позже.",
                >= HttpStatusCode.InternalServerError
                    => $"Сайт обновлений не отвечает (ошибка {(int)status}) — попробуйте позже.",
                _ => $"Сайт обновлений ответил ошибкой {(int)status}.",
            };
            throw new ServiceException(why);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !cancel.IsCancellationRequested)
        {
            // A timeout shows up as TaskCanceledException without a cancellation request and is
            // reported as no connection.
            throw new ServiceException($"Нет связи с сайтом обновлений ({request.RequestUri!.Host}) — проверьте интернет.", e);
        }
    }
}
