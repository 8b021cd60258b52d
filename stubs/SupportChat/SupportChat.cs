// Замена чата поддержки на сайте программы для тестов и проб: HTTP на loopback (send, poll). Хранит диалоги
// установок в памяти; ответ поддержки кладёт в диалог Answer — его программа и прочтёт опросом.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Loopback;

namespace SupportChat;

/// <summary>Сообщение диалога: от поддержки или от программы, с числом снимков.</summary>
public sealed record ChatMessage(long Id, string Install, bool FromSupport, string Text, int Files);

public sealed class SupportChat : IDisposable
{
    private readonly List<ChatMessage> _messages = [];
    private readonly Lock _lock = new();
    private readonly LoopbackListener _http;

    public SupportChat() => _http = new(AnswerAsync);

    /// <summary>Адрес API чата, как его ждёт SupportChatClient.</summary>
    public string Url => _http.Url + "/api/chat/app/";

    public IReadOnlyList<ChatMessage> Messages { get { lock (_lock) return [.. _messages]; } }

    /// <summary>Поддержка отвечает установке.</summary>
    public void Answer(string install, string text)
    {
        lock (_lock) _messages.Add(new ChatMessage(_messages.Count + 1, install, true, text, 0));
    }

    private async Task AnswerAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        JsonObject answer;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (request.HttpMethod == "POST" && request.Url!.AbsolutePath.EndsWith("/send"))
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = JsonNode.Parse(await reader.ReadToEndAsync())!;
            lock (_lock)
            {
                var message = new ChatMessage(_messages.Count + 1, body["install"]!.GetValue<string>(), false,
                    body["text"]!.GetValue<string>(), body["images"]?.AsArray().Count ?? 0);
                _messages.Add(message);
                answer = new() { ["id"] = message.Id, ["time"] = now };
            }
        }
        else if (request.Url!.AbsolutePath.EndsWith("/poll"))
        {
            var install = request.QueryString["install"];
            var after = long.Parse(request.QueryString["after"] ?? "0", CultureInfo.InvariantCulture);
            lock (_lock)
                answer = new()
                {
                    ["messages"] = new JsonArray([.. _messages.Where(m => m.Install == install && m.Id > after)
                        .Select(m => (JsonNode)new JsonObject
                        {
                            // This stub stamps every message with the time of the poll, not the
                            // time it was sent or answered.
                            ["id"] = m.Id, ["from"] = m.FromSupport ? "support" : "app", ["time"] = now, ["text"] = m.Text, ["files"] = m.Files,
                        })]),
                };
        }
        else
        {
            response.StatusCode = 404;
            answer = [];
        }
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString()));
        response.Close();
    }

    public void Dispose() => _http.Dispose();
}
