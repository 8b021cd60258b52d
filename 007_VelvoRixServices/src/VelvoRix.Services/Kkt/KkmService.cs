/*
 * Sends a command to KkmServer as a JSON POST to its Execute path. While the answer's status is 1
 * or 4, it asks GetRezult for that IdCommand once a second, for up to Longest. HTTP, timeout and
 * parse failures all become KktException. MaybeDone stays false only for a rejected login and for
 * socket errors showing that the request never reached the server.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvoRix.Services.Kkt;

// Пробивает чек в онлайн-кассе через KkmServer: по HTTP, разговор — JSON.

public sealed class KkmServerHttp(HttpClient? http = null) : IKkmServer
{
    // Команде даётся Timeout 30 секунд; пока она выполняется, результат спрашивается раз в секунду,
    // но не дольше этого срока.
    internal static readonly TimeSpan Longest = TimeSpan.FromMinutes(3);
    /// <summary>
    /// The 100-second client timeout is longer than the 30 seconds each command gets; when it runs
    /// out, the TaskCanceledException handler reports a possibly completed command.
    /// </summary>
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

    public async Task<KkmAnswer> ExecuteAsync(KkmConnection connection, JsonObject command, CancellationToken ct = default)
    {
        // Sets Timeout on the caller's own object, not on a copy.
        command["Timeout"] = 30;
        var first = await PostAsync(connection, command, ct);
        var id = command["IdCommand"]?.ToString();
        var until = DateTime.UtcNow + Longest;
        // The deadline is checked before each poll, so the total wait can pass three minutes by
        // one delay and one request.
        while (first.Status is 1 or 4 && id is not null && DateTime.UtcNow < until)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            first = await PostAsync(connection, new JsonObject { ["Command"] = "GetRezult", ["IdCommand"] = id }, ct);
            // GetRezult nests the polled command's answer under Rezult; unwrapping it makes the
            // loop test that command's status, and without Rezult the outer answer is tested.
            if (first.Json["Rezult"] is JsonObject rezult) first = new KkmAnswer(rezult);
        }

        // Also reached at once when the command had no IdCommand to poll.
        if (first.Status is 1 or 4)
            throw new KktException("Касса не ответила за 3 минуты. Проверьте её и KkmServer, потом нажмите «Пробить чек»: программа сначала спросит кассу о прежней команде и второй чек сама не отправит.", maybeDone: true);
        return first;
    }

    private async Task<KkmAnswer> PostAsync(KkmConnection connection, JsonObject command, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, connection.Url.TrimEnd('/') + "/Execute")
        {
            Content = new StringContent(command.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(connection.User))
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(connection.User + ":" + connection.Password)));
        try
        {
            using var response = await _http.SendAsync(request, ct);
            // Checked before the body is read; the server refused the call, so MaybeDone stays
            // false.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new KktException("KkmServer не пустил: неверный логин или пароль (Настройки → «Дополнения» → «Онлайн-касса и терминал»).");
            var json = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                throw new KktException($"KkmServer ответил ошибкой {(int)response.StatusCode}: {json.Trim()}", maybeDone: true);
            return new KkmAnswer(JsonNode.Parse(json) as JsonObject ?? throw new KktException("KkmServer прислал непонятный ответ.", maybeDone: true));
        }
        catch (HttpRequestException ex)
        {
            throw new KktException($"Нет связи с KkmServer по адресу {connection.Url}: {ex.Message} Запущен ли он на компьютере с кассой?", maybeDone: !NotReached(ex));
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only on the client timeout; a cancellation requested through ct passes
            // through unchanged.
            throw new KktException("KkmServer по адресу " + connection.Url + " не ответил вовремя.", maybeDone: true);
        }
        catch (JsonException)
        {
            throw new KktException("KkmServer прислал непонятный ответ.", maybeDone: true);
        }
    }

    // Соединения не было вовсе — запрос не дошёл, чека не было: повторная попытка безопасна.
    internal static bool NotReached(Exception ex)
    {
        // The first SocketException in the inner-exception chain decides the result. Other codes,
        // such as ConnectionReset, give false, as does a chain with no SocketException.
        for (var e = ex; e is not null; e = e.InnerException)
            if (e is System.Net.Sockets.SocketException s)
                return s.SocketErrorCode is
                    System.Net.Sockets.SocketError.AddressNotAvailable or System.Net.Sockets.SocketError.NetworkUnreachable
                    or System.Net.Sockets.SocketError.ConnectionRefused or System.Net.Sockets.SocketError.HostUnreachable
                    or System.Net.Sockets.SocketError.HostNotFound or System.Net.Sockets.SocketError.NoData;
        return false;
    }
}
