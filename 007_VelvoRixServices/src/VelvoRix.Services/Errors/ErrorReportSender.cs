using System.Net.Http.Json;

namespace VelvoRix.Services.Errors;

/// <summary>
/// Отсылает отчёт об ошибке. Общий HTTP-клиент, а не Velopack: конверт собран
/// <see cref="ErrorReport"/> заранее, и сервер читает сведения из него самого.
/// </summary>
public sealed class ErrorReportSender
{
    /// <summary>Куда слать, пока настройкой не указано другое.</summary>
    public static readonly string DefaultUrl = "https://reports.example/api/errors";

    /// <summary>Общий клиент на весь процесс, с пределом ожидания ответа.</summary>
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

    private HttpClient http;
    private string url;

    public ErrorReportSender(HttpClient http, string url)
    {
        this.http = http;
        this.url = url;
    }

    /// <summary>
    /// The default uses the process-wide client. Its 20-second timeout surfaces as
    /// OperationCanceledException, which is reported as Undelivered.
    /// </summary>
    public ErrorReportSender() : this(Shared, DefaultUrl)
    {
    }

    /// <summary>Отправляет отчёт и сообщает, принял ли его сервер.</summary>
    /// <returns>
    /// <list type="bullet">
    /// <item><see cref="SendOutcome.Delivered"/> — сервер принял отчёт: можно убрать его с диска;</item>
    /// <item><see cref="SendOutcome.Rejected"/> — сервер ответил отказом;</item>
    /// <item><see cref="SendOutcome.Undelivered"/> — нет связи или истекло время: отчёт остаётся до следующего раза.</item>
    /// </list>
    /// </returns>
    public async Task<SendOutcome> SendAsync(ErrorReport report, CancellationToken cancel = default)
    {
        // Message is cleaned again because a report can come from FromJson or a `with` copy
        // without passing through From.
        var body = report with { Message = ErrorScrubber.Clean(report.Message) }; // см. описание ErrorReport
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };

        try
        {
            using var response = await http.SendAsync(request, cancel).ConfigureAwait(false);
            // The response body is never read. Any non-2xx status, including a 5xx, counts as
            // Rejected rather than Undelivered.
            return response.IsSuccessStatusCode ? SendOutcome.Delivered : SendOutcome.Rejected;
        }
        catch (HttpRequestException)
        {
            // Нет связи: отчёт остаётся в очереди на следующий запуск.
            return SendOutcome.Undelivered;
        }
        catch (OperationCanceledException)
        {
            // Истекло время ожидания или отменили до ответа: то же, что нет связи, а не сбой сервера.
            return SendOutcome.Undelivered;
        }
    }
}
