namespace VelvoRix.Services.Suppliers;

/// <summary>Сайт не ответил — обрыв, таймаут.</summary>
public sealed class SupplierNoAnswerException : ServiceException
{
    public SupplierNoAnswerException(string message) : base(message) { }
}

/// <summary>
/// Общий HTTP-клиент поставщиков: один <see cref="System.Net.Http.HttpClient"/> (таймаут минута,
/// UA VelvoRix/1.0) и разбор ответа так, чтобы затычка из теста подменяла только сеть,
/// а не разбор HTTP-ошибок: сервер ответил ошибкой — тело всё равно читается.
/// </summary>
public sealed class SupplierHttp
{
    private const string UserAgent = "VelvoRix/1.0";

    public SupplierHttp(System.Net.Http.HttpMessageHandler handler)
        => Client = CreateClient(handler);

    public SupplierHttp() : this(new System.Net.Http.SocketsHttpHandler
    {
        // подключение — не дольше 15 секунд: сайт или лежит совсем, или отвечает быстро
        ConnectTimeout = TimeSpan.FromSeconds(15),
    }) { }

    public System.Net.Http.HttpClient Client { get; }

    private static System.Net.Http.HttpClient CreateClient(System.Net.Http.HttpMessageHandler handler)
    {
        var http = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return http;
    }

    /// <summary>Ответ как текст; код ошибки с пустым телом — исключение, которое увидит человек.</summary>
    public async Task<string> SendAsync(System.Net.Http.HttpRequestMessage request, string supplier, CancellationToken cancel)
    {
        var (code, reason, body) = await SendWithStatusAsync(request, supplier, cancel);
        if (code is < 200 or > 299 && string.IsNullOrWhiteSpace(body))
            throw new ServiceException($"{supplier}: сервер ответил ошибкой {code} ({reason}).");
        return body;
    }

    /// <summary>Ответ с кодом — для входа, где ошибка по коду, а не по телу (302 на форму входа — тоже отказ).</summary>
    public async Task<(int Code, string? Reason, string Body)> SendWithStatusAsync(
        System.Net.Http.HttpRequestMessage request, string supplier, CancellationToken cancel)
    {
        try
        {
            using var response = await Client.SendAsync(request, cancel);
            return ((int)response.StatusCode, response.ReasonPhrase,
                await response.Content.ReadAsStringAsync(cancel));
        }
        // отказы до того, как запрос ушёл на сайт: DNS, отказ соединения, защищённое соединение,
        // прокси-туннель — обычная ошибка сервиса.
        // Любая другая HttpRequestError (обрыв посреди ответа и т. п.) — сайт не ответил
        catch (System.Net.Http.HttpRequestException ex) when (NeverLeft(ex))
        {
            throw new ServiceException(
                $"{supplier}: нет связи с сервером ({request.RequestUri?.Host}). Проверьте интернет.\n{ex.Message}");
        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            throw new SupplierNoAnswerException(
                $"{supplier}: нет связи с сервером ({request.RequestUri?.Host}). Проверьте интернет.\n{ex.Message}");
        }
        catch (TaskCanceledException) when (!cancel.IsCancellationRequested)
        {
            throw new SupplierNoAnswerException(supplier + ": сервер не ответил за минуту. Попробуйте позже.");
        }
    }

    private static bool NeverLeft(System.Net.Http.HttpRequestException ex)
        => ex.HttpRequestError is System.Net.Http.HttpRequestError.NameResolutionError
            or System.Net.Http.HttpRequestError.ConnectionError
            or System.Net.Http.HttpRequestError.SecureConnectionError
            or System.Net.Http.HttpRequestError.ProxyTunnelError;
}
