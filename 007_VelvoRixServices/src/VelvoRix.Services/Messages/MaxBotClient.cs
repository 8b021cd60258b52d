using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelvoRix.Services.Messages;

/// <summary>Talks to the MAX bot API.</summary>
public sealed class MaxBotClient : IMaxBot
{
    /// <summary>The MAX API host.</summary>
    public const string Host = "platform-api2.max.ru";

    /// <summary>The SHA-256 fingerprint of the Russian Ministry of Digital
    /// Development's root certificate — the messenger's own CA, which a Windows
    /// machine that no longer receives updates does not know.</summary>
    private const string RootSha256 =
        "D26D2D0231B7C39F92CC738512BA54103519E4405D68B5BD703E9788CA8ECF31";

    /// <summary>The certificate itself, read from the program the first time it is needed.</summary>
    private static readonly Lazy<X509Certificate2> Root = new(LoadRoot);

    private readonly HttpClient _http;

    /// <param name="token">The bot's key, as given in MAX for Partners.</param>
    /// <param name="address">Where the API answers; <c>null</c> — the MAX host.</param>
    public MaxBotClient(string token, string? address = null)
    {
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                IsTrusted(request.RequestUri?.Host, certificate, chain, errors),
        };
        // The base address ends in "/", so relative paths such as "me" are appended to it. A given
        // address needs the trailing slash too, or its last segment is replaced.
        _http = new HttpClient(handler)
        {
            BaseAddress = new Uri(address ?? "https://" + Host + "/"),
            Timeout = TimeSpan.FromSeconds(100),
        };

        // The key is sent as the whole header value with no scheme. Skipping validation lets a
        // value that is not in scheme-plus-parameter form through. Trim drops whitespace left over
        // from pasting.
        _http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token.Trim());
    }

    /// <inheritdoc />
    public void Dispose() => _http.Dispose();

    // The Windows root store may not hold the Russian Trusted Root CA;
    // operating systems that no longer receive updates never learn about it.
    /// <summary>Whether the certificate the messenger shows is the one the
    /// messenger is known by, and not somebody who got between the program and
    /// the messenger.</summary>
    internal static bool IsTrusted(
        string? host,
        X509Certificate2? certificate,
        X509Chain? presented,
        SslPolicyErrors errors)
    {
        if (errors == SslPolicyErrors.None) return true;

        // Anything wrong besides an unknown chain — a wrong name, a missing
        // certificate — is refused.
        if (certificate is null || errors != SslPolicyErrors.RemoteCertificateChainErrors)
            return false;

        // The exception is pointed to the names of the messenger and no
        // further. A certificate of somebody else's name that was not signed
        // by a trusted authority remains refused.
        if (host is null
            || !(host.Equals("max.ru", StringComparison.OrdinalIgnoreCase)
                 || host.EndsWith(".max.ru", StringComparison.OrdinalIgnoreCase)))
            return false;

        using var chain = new X509Chain();
        // With a custom root trust, only the embedded certificate can anchor the chain. The
        // machine's root store is not consulted for this build.
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        // Root.Value runs LoadRoot inside the TLS callback, so a missing or mismatched resource
        // throws from here. Lazy's default mode caches that exception, and every later connection
        // rethrows it.
        chain.ChainPolicy.CustomTrustStore.Add(Root.Value);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

        // The certificates the messenger presented are carried along, so that
        // the path can be built through its intermediates.
        if (presented is not null)
            foreach (var element in presented.ChainElements)
                chain.ChainPolicy.ExtraStore.Add(element.Certificate!);

        // The host name was already checked by the handler: a name mismatch adds its own flag to
        // the errors and is refused above. So this build only decides whether the chain leads to
        // the embedded root.
        return chain.Build(certificate);
    }

    private static X509Certificate2 LoadRoot()
    {
        using var resource = typeof(MaxBotClient).Assembly
                                 .GetManifestResourceStream("VelvoRix.Services.Resources.russian_trusted_root_ca.pem")
                             ?? throw new InvalidOperationException(
                                 "The root certificate of Минцифры is not in the program.");
        using var reader = new StreamReader(resource);
        var certificate = X509Certificate2.CreateFromPem(reader.ReadToEnd());

        // The hash is taken over the DER bytes. ToHexString gives uppercase hex, and the
        // comparison ignores case, so a lowercase constant would match too.
        var print = Convert.ToHexString(SHA256.HashData(certificate.RawData));
        if (!print.Equals(RootSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "The root certificate of Минцифры in the program is not the one expected.");

        return certificate;
    }

    /// <inheritdoc />
    public async Task<MaxBotInfo> MeAsync(CancellationToken cancel = default)
    {
        // A missing user_id becomes 0.
        var me = await CallAsync(HttpMethod.Get, "me", null, cancel);
        return new MaxBotInfo(
            me["user_id"]?.GetValue<long>() ?? 0,
            NameOf(me) ?? "бот",
            me["username"]?.GetValue<string>());
    }

    /// <inheritdoc />
    public async Task<MaxUpdates> UpdatesAsync(
        long? marker, int timeoutSeconds, CancellationToken cancel = default)
    {
        // Only what the bot acts upon.
        var path = $"updates?timeout={timeoutSeconds}" +
                   "&types=bot_started,bot_stopped,message_created,message_callback" +
                   (marker is null ? "" : "&marker=" + marker.Value.ToString(CultureInfo.InvariantCulture));

        var response = await CallAsync(HttpMethod.Get, path, null, cancel);
        var updates = new List<MaxUpdate>();
        // An answer without "updates" gives an empty list rather than an error.
        foreach (var update in response["updates"]?.AsArray() ?? new JsonArray())
        {
            if (update is null) continue;
            // Update types the program does not act upon, and updates without a readable user, are
            // dropped here.
            if (Read(update) is { } recognized) updates.Add(recognized);
        }

        // If the answer carries no marker, the previous one is kept, so the next poll resumes from
        // the same place instead of starting over from null.
        return new MaxUpdates(updates, response["marker"]?.GetValue<long?>() ?? marker);
    }

    /// <inheritdoc />
    public async Task SendAsync(
        long userId, string text, IReadOnlyList<MaxButton>? buttons = null,
        CancellationToken cancel = default)
    {
        var body = new JsonObject { ["text"] = text };

        // An empty or null button list sends plain text with no keyboard.
        if (buttons is { Count: > 0 })
            body["attachments"] = new JsonArray(new JsonObject
            {
                ["type"] = "inline_keyboard",
                ["payload"] = new JsonObject
                {
                    // One button in a row.
                    ["buttons"] = new JsonArray(buttons.Select(b =>
                        (JsonNode)new JsonArray(b.RequestContact
                            ? new JsonObject
                            {
                                ["type"] = "request_contact",
                                ["text"] = b.Text,
                            }
                            : new JsonObject
                            {
                                ["type"] = "callback",
                                ["text"] = b.Text,
                                ["payload"] = b.Payload,
                            })).ToArray()),
                },
            });

        // The body of the answer is not read; only a failure status matters.
        await CallAsync(HttpMethod.Post,
            "messages?user_id=" + userId.ToString(CultureInfo.InvariantCulture), body, cancel);
    }

    /// <inheritdoc />
    public Task AnswerAsync(string callbackId, string notification,
        CancellationToken cancel = default) =>
        CallAsync(HttpMethod.Post, "answers?callback_id=" + Uri.EscapeDataString(callbackId),
            new JsonObject { ["notification"] = notification }, cancel);

    private async Task<JsonObject> CallAsync(
        HttpMethod method, string path, JsonObject? body, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = new StringContent(
                body.ToJsonString(), Encoding.UTF8, new MediaTypeHeaderValue("application/json"));

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, cancel);
        }
        catch (HttpRequestException ex)
        {
            throw new MaxException("МАКС не отвечает — нет интернета или адрес недоступен.", false, ex);
        }
        catch (TaskCanceledException ex) when (!cancel.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for is the 100-second client timeout. A
            // requested cancellation propagates unchanged.
            throw new MaxException("МАКС не ответил вовремя.", false, ex);
        }

        using (response)
        {
            var text = await response.Content.ReadAsStringAsync(cancel);
            // An empty success body gives an empty object, so callers can index the result without
            // checking for null.
            if (response.IsSuccessStatusCode)
                return (string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject)
                       ?? new JsonObject();

            // What MAX sends: {"code":"...","message":"..."}.
            var said = Said(text);
            // Forbidden is the only status whose exception is built with true.
            throw response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => new MaxException(
                    "Ключ бота не подходит — скопируйте его заново в «MAX для партнёров» (настройки бота).", false),
                HttpStatusCode.Forbidden => new MaxException(
                    "МАКС не дал отправить: пользователь остановил бота"
                    + (said is null ? "." : " (" + said + ")."), true),
                HttpStatusCode.TooManyRequests => new MaxException(
                    "МАКС просит отправлять реже — сообщение уйдёт чуть позже.", false),
                _ => new MaxException(
                    $"МАКС ответил ошибкой {(int)response.StatusCode}"
                    + (said is null ? "." : ": " + said), false),
            };
        }
    }

    private static string? Said(string text)
    {
        // An error body that is not JSON gives null, and the message built from the status code is
        // still thrown.
        try { return (JsonNode.Parse(text) as JsonObject)?["message"]?.GetValue<string>(); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // --- reading the answer ---

    /// <summary>
    /// One update, read into what the program acts upon; any other update
    /// gives <c>null</c>.
    /// </summary>
    internal static MaxUpdate? Read(JsonNode update)
    {
        switch (update["update_type"]?.GetValue<string>())
        {
            case "bot_started":
                return UserOf(update["user"]) is { } started
                    ? new MaxUpdate(
                        MaxUpdateKind.Started, started.UserId, started.Name,
                        Payload: update["payload"]?.GetValue<string>())
                    : null;

            case "bot_stopped":
                return UserOf(update["user"]) is { } stopped
                    ? new MaxUpdate(MaxUpdateKind.Stopped, stopped.UserId, stopped.Name)
                    : null;

            case "message_callback":
            {
                var callback = update["callback"];
                if (UserOf(callback?["user"]) is not { } from) return null;
                return new MaxUpdate(MaxUpdateKind.Callback, from.UserId, from.Name,
                    Payload: callback?["payload"]?.GetValue<string>(),
                    CallbackId: callback?["callback_id"]?.GetValue<string>());
            }

            case "message_created":
            {
                var message = update["message"];
                if (UserOf(message?["sender"]) is not { } from) return null;

                // A shared contact is recognised before the text.
                var body = message?["body"];
                foreach (var attachment in body?["attachments"]?.AsArray() ?? new JsonArray())
                {
                    // The first contact attachment wins. The message's other attachments and its
                    // text are ignored.
                    if (attachment?["type"]?.GetValue<string>() != "contact") continue;
                    return new MaxUpdate(MaxUpdateKind.Contact, from.UserId, from.Name,
                        Phone: PhoneOf(attachment["payload"]?["vcf_info"]?.GetValue<string>()));
                }

                var text = body?["text"]?.GetValue<string>();
                // Whitespace-only text gives null, so the update is dropped.
                return string.IsNullOrWhiteSpace(text)
                    ? null
                    : new MaxUpdate(MaxUpdateKind.Text, from.UserId, from.Name, Text: text.Trim());
            }

            default:
                return null;
        }
    }

    private static (long UserId, string? Name)? UserOf(JsonNode? user)
    {
        // Without a numeric user_id the whole update is discarded, whatever its type.
        if (user?["user_id"]?.GetValue<long?>() is not { } userId) return null;
        return (userId, NameOf(user));
    }

    private static string? NameOf(JsonNode? user)
    {
        // The first and last name, whichever are filled in; otherwise the name.
        var full = string.Join(" ",
            new[] { user?["first_name"]?.GetValue<string>(), user?["last_name"]?.GetValue<string>() }
                .Where(s => !string.IsNullOrWhiteSpace(s)));

        // When neither first nor last name is filled in, the "name" field is used, and this may
        // still be null.
        return full.Length > 0 ? full : user?["name"]?.GetValue<string>();
    }

    /// <summary>A phone line in a vCard.</summary>
    private static readonly Regex TelPattern =
        new(@"TEL[^:\r\n]*:([+\d\s\-()]+)", RegexOptions.IgnoreCase);

    /// <summary>The number a vCard holds.</summary>
    internal static string? PhoneOf(string? vcard) =>
        vcard is null ? null
            : TelPattern.Match(vcard) is { Success: true } match ? match.Groups[1].Value.Trim()
            : null;
}
