using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvoRix.Services.Support;

/// <summary>One message of the support dialogue. <paramref name="FromSupport"/> tells
/// incoming apart from outgoing; <paramref name="Files"/> is how many pictures came
/// with the message.</summary>
public sealed record SupportMessage(long Id, bool FromSupport, DateTime Time, string Text, int Files = 0);

/// <summary>A screenshot attached to a question: its name, content type and bytes.</summary>
public sealed record SupportImage(string Name, string ContentType, byte[] Data);

/// <summary>A question: the text, the install's details and optionally screenshots.</summary>
public sealed record SupportQuestion(
    string Install,
    string Text,
    string Version,
    string Channel,
    int? License,
    string State,
    string? Organization,
    IReadOnlyList<SupportImage>? Images = null);

/// <summary>
/// API of the support chat on the program's site, keyed by the <em>install</em>
/// identifier.
///
/// A question leaves as an ordinary POST (<c>send</c>); the staff's answers are read
/// by polling (<c>poll</c>), optionally limited to the open dialogue (<c>open=1</c>).
///
/// Anything going wrong is a <see cref="ServiceException"/> with an understandable
/// reason.
/// </summary>
public sealed class SupportChatClient
{
    /// <summary>Base address of the support chat API.</summary>
    public static readonly string DefaultUrl = "https://velvorix.example/api/chat/app/";

    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromSeconds(20) };

    private readonly HttpClient http;
    private readonly string baseUrl;

    /// <param name="url">The base address the requests go to; tests give their own
    /// address along with their own connection.</param>
    public SupportChatClient(HttpClient http, string url)
    {
        this.http = http;
        baseUrl = url;
    }

    public SupportChatClient()
        : this(Shared, DefaultUrl)
    {
    }

    /// <summary>Send a question and get the dialogue's message for it, with the number
    /// and time the server assigned.</summary>
    public async Task<SupportMessage> SendAsync(
        SupportQuestion question, CancellationToken cancel = default)
    {
        // A missing organization goes out as "", so the field is always present.
        var body = new JsonObject
        {
            ["install"] = question.Install,
            ["text"] = question.Text,
            ["version"] = question.Version,
            ["channel"] = question.Channel,
            ["license"] = question.License,
            ["state"] = question.State,
            ["organization"] = question.Organization ?? "",
            ["images"] = new JsonArray((question.Images ?? Array.Empty<SupportImage>())
                .Select(image => (JsonNode)new JsonObject
                {
                    ["name"] = image.Name,
                    ["type"] = image.ContentType,
                    ["data"] = Convert.ToBase64String(image.Data),
                }).ToArray()),
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "send")
        {
            // JSON in UTF-8.
            Content = new StringContent(body.ToJsonString()),
        };
        request.Content.Headers.ContentType =
            new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };

        var json = await CallAsync(request, question.Version, cancel);
        return new SupportMessage(
            json["id"]?.GetValue<long>() ?? 0,
            FromSupport: false,
            Time: TimeOf(json["time"]),
            Text: question.Text,
            Files: question.Images?.Count ?? 0);
    }

    /// <summary>The messages of this install's dialogue after the given number, in
    /// order. With <paramref name="open"/> only the open dialogue is asked for.</summary>
    public async Task<IReadOnlyList<SupportMessage>> PollAsync(
        string install, long after, bool open, string version,
        CancellationToken cancel = default)
    {
        var query = $"poll?install={install}&after={after.ToString(System.Globalization.CultureInfo.InvariantCulture)}" + (open ? "&open=1" : "");
        using var request = new HttpRequestMessage(HttpMethod.Get, baseUrl + query);
        var json = await CallAsync(request, version, cancel);

        var messages = new List<SupportMessage>();
        foreach (var item in json["messages"]?.AsArray() ?? new JsonArray())
        {
            if (item?["id"]?.GetValue<long>() is not { } id
                || item["text"]?.GetValue<string>() is not { } text)
                continue;
            messages.Add(new SupportMessage(
                id,
                FromSupport: item["from"]?.GetValue<string>() == "support",
                Time: TimeOf(item["time"]),
                Text: text,
                Files: item["files"]?.GetValue<int>() ?? 0));
        }
        return messages;
    }

    /// <summary>Sends the request with the program's version as user agent and returns
    /// the answer's JSON object; failures become a <see cref="ServiceException"/>.</summary>
    private async Task<JsonObject> CallAsync(
        HttpRequestMessage request, string version, CancellationToken cancel)
    {
        request.Headers.UserAgent.TryParseAdd("VelvoRix/" + version);

        HttpResponseMessage response;
        try
        {
            response = await http.SendAsync(request, cancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException
                                  && !cancel.IsCancellationRequested)
        {
            throw new ServiceException(
                "Нет связи с сайтом программы — проверьте интернет и попробуйте ещё раз.", e);
        }

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    return JsonNode.Parse(body) as JsonObject ?? new JsonObject();
                }
                catch (JsonException e)
                {
                    throw new ServiceException(
                        "Сайт программы ответил непонятно — попробуйте позже.", e);
                }
            }

            string reason = response.StatusCode switch
            {
                HttpStatusCode.TooManyRequests
                    => "Сообщений слишком много подряд — подождите несколько минут.",
                HttpStatusCode.RequestEntityTooLarge
                    => "Снимки слишком большие — приложите меньше снимков.",
                HttpStatusCode.InsufficientStorage
                    => "Сайт программы сейчас не принимает снимки — отправьте вопрос без них.",
                HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout
                    => "Чат поддержки сейчас недоступен — попробуйте позже или напишите на support@velvorix.example.",
                _ => $"Сайт программы не принял сообщение (ошибка {(int)response.StatusCode}) — напишите на {"support@velvorix.example"}.",
            };
            throw new ServiceException(reason);
        }
    }

    /// <summary>Seconds from the server are Unix time; without a time, the moment of
    /// reading the answer.</summary>
    private static DateTime TimeOf(JsonNode? seconds) =>
        seconds?.GetValue<long>() is { } value
            ? DateTimeOffset.FromUnixTimeSeconds(value).LocalDateTime
            : DateTime.Now;
}
