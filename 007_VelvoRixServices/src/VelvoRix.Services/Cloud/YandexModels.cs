using System.Text.Json.Serialization;

namespace VelvoRix.Services.Cloud;

/// <summary>Файл резервной копии на Яндекс Диске.</summary>
/// <param name="Name">Имя файла, как его увидим в папке копий.</param>
/// <param name="Size">Размер в байтах.</param>
/// <param name="Created">Когда файл появился на диске (по его часам).</param>
public sealed record YandexFile(string Name, long Size, DateTime Created);

/// <summary>
/// Яндекс отказал в доступе уже принятым входом: войдите снова. Отдельно от общего исключения,
/// потому что на этот случай у пользователя есть понятное действие — обновить вход.
/// </summary>
public sealed class YandexAuthException(string message) : ServiceException(message);

/// <summary>
/// Разговор с сервером входа Яндекса (https://oauth.yandex.ru) — первый шаг резервной копии.
/// Родной OAuth-разговор Яндекса: устройство запрашивает код, человек вводит его на сайте
/// ya.ru/device, устройство ждёт разрешения. Без нашего сервера: client_id приложения лежит
/// в приложении, так задумано самим Яндексом.
/// </summary>
public sealed class YandexOAuth(HttpClient http, YandexApp app, Data.IClock clock, string host = YandexOAuth.Host)
{
    public const string Host = "https://oauth.yandex.ru";

    /// <summary>Первый шаг: код для входа. Человеку браузер нужен один раз — на сайте ya.ru/device.</summary>
    public async Task<YandexLoginCode> RequestCodeAsync(string deviceName, CancellationToken cancel = default)
    {
        using var response = await PostAsync("/device/code",
            new Dictionary<string, string>
            {
                ["client_id"] = app.ClientId,
                ["device_name"] = deviceName.Length > 100 ? deviceName[..100] : deviceName,
            }, cancel);
        var answer = await ReadAsync(response, cancel);
        if (!response.IsSuccessStatusCode || answer.DeviceCode is null || answer.UserCode is null)
            throw new ServiceException("Яндекс не выдал код для входа: " + Describe(answer, response));
        // The interval defaults to 5 s and is never below 1 s (0 becomes 1). Without expires_in,
        // the code lives 300 s from now.
        return new YandexLoginCode(answer.DeviceCode, answer.UserCode,
            answer.VerificationUrl ?? "https://ya.ru/device",
            TimeSpan.FromSeconds(Math.Max(answer.Interval ?? 5, 1)),
            clock.Now.AddSeconds(answer.ExpiresIn ?? 300));
    }

    /// <summary>
    /// Вопрос: человек уже разрешил? Ответ «нет, ещё» — не ошибка, а нормальная жизнь:
    /// возвращается null, устройство спросит через несколько секунд. Это и есть разница между
    /// этим входом и вставкой кода человеком — здесь Яндекс сам сообщает, когда вход готов.
    /// </summary>
    public async Task<YandexTokens?> PollAsync(YandexLoginCode code, CancellationToken cancel = default)
    {
        using var response = await PostAsync("/token",
            new Dictionary<string, string>
            {
                ["grant_type"] = "device_code",
                ["code"] = code.DeviceCode,
                ["client_id"] = app.ClientId,
                ["client_secret"] = app.ClientSecret,
            }, cancel);
        var answer = await ReadAsync(response, cancel);
        // Both answers mean "keep asking". Null tells the caller to poll again, not to fail.
        if (answer.Error is "authorization_pending" or "slow_down") return null;   // ещё ждём
        // The friendly texts are used only if no access token came back.
        return Tokens(answer, response, answer.Error switch
        {
            "expired_token" or "invalid_grant" => "Код устарел. Нажмите «Войти в Яндекс…» ещё раз — будет новый код.",
            "access_denied" => "Доступ не разрешён на странице Яндекса.",
            _ => null,
        });
    }

    /// <summary>Обновление входа: на годы, но не вечно — Яндекс просит войти заново.</summary>
    public async Task<YandexTokens> RefreshAsync(string refreshToken, CancellationToken cancel = default)
    {
        using var response = await PostAsync("/token",
            new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = app.ClientId,
                ["client_secret"] = app.ClientSecret,
            }, cancel);
        var answer = await ReadAsync(response, cancel);
        // Here invalid_grant means the refresh token is no longer accepted, so the auth exception
        // routes the user to log in again.
        if (answer.Error == "invalid_grant")
            throw new YandexAuthException("Вход в Яндекс устарел — войдите снова (Настройки → Резервные копии).");
        return Tokens(answer, response, null);
    }

    private YandexTokens Tokens(OAuthAnswer answer, HttpResponseMessage response, string? known)
    {
        // Success needs both a 2xx status and a non-empty access token. RefreshToken may be null.
        if (response.IsSuccessStatusCode && answer.AccessToken is { Length: > 0 } token)
            return new YandexTokens(token, answer.RefreshToken,
                clock.Now.AddSeconds(answer.ExpiresIn ?? 31_536_000));   // без срока — на год
        throw new ServiceException(known ?? "Яндекс не пустил: " + Describe(answer, response));
    }

    private Task<HttpResponseMessage> PostAsync(string path, Dictionary<string, string> form,
        CancellationToken cancel) =>
        http.PostAsync(host + path, new FormUrlEncodedContent(form), cancel);

    private static async Task<OAuthAnswer> ReadAsync(HttpResponseMessage response, CancellationToken cancel)
    {
        try
        {
            // Read as a string first. An empty or non-JSON body yields an empty answer, so
            // Describe falls back to the status code.
            return System.Text.Json.JsonSerializer.Deserialize<OAuthAnswer>(
                       await response.Content.ReadAsStringAsync(cancel)) ?? new OAuthAnswer();
        }
        catch (System.Text.Json.JsonException)
        {
            return new OAuthAnswer();
        }
    }

    /// <summary>
    /// Prefers the description, then the error code, then the bare status number.
    /// </summary>
    private static string Describe(OAuthAnswer answer, HttpResponseMessage response) =>
        answer.ErrorDescription ?? answer.Error ?? $"ответ {(int)response.StatusCode}";

    private sealed class OAuthAnswer
    {
        [JsonPropertyName("device_code")] public string? DeviceCode { get; set; }
        [JsonPropertyName("user_code")] public string? UserCode { get; set; }
        [JsonPropertyName("verification_url")] public string? VerificationUrl { get; set; }
        [JsonPropertyName("interval")] public int? Interval { get; set; }
        [JsonPropertyName("expires_in")] public long? ExpiresIn { get; set; }
        [JsonPropertyName("access_token")] public string? AccessToken { get; set; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("error")] public string? Error { get; set; }
        [JsonPropertyName("error_description")] public string? ErrorDescription { get; set; }
    }
}
