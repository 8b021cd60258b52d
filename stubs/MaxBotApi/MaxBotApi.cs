// Замена API бота MAX (platform-api.max.ru) для тестов и проб: HTTP на loopback. Бот один, со своим ключом;
// что бот отправил — в Sent; лента /updates пополняется действиями клиентов (Start, Write, Press) и отдаётся по маркеру.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Loopback;

namespace MaxBotApi;

/// <summary>Сообщение, которое бот отправил клиенту, с надписями кнопок под ним.</summary>
public sealed record MaxSent(long UserId, string Text, IReadOnlyList<string> Buttons);

public sealed class MaxBotApi : IDisposable
{
    private readonly string _token, _name, _username;
    private readonly List<JsonObject> _updates = [];
    private readonly List<MaxSent> _sent = [];
    private readonly Lock _lock = new();
    private readonly LoopbackListener _http;
    private TaskCompletionSource _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public MaxBotApi(string token, string name = "Автосервис", string username = "service_bot")
    {
        (_token, _name, _username) = (token, name, username);
        _http = new(AnswerAsync);
    }

    public string Url => _http.Url + "/";

    public IReadOnlyList<MaxSent> Sent { get { lock (_lock) return [.. _sent]; } }

    /// <summary>Клиент нажал «Начать» — по ссылке с меткой <paramref name="payload"/> или без неё.</summary>
    public void Start(long userId, string name, string? payload) =>
        Add(new() { ["update_type"] = "bot_started", ["user"] = User(userId, name), ["payload"] = payload });

    public void Write(long userId, string name, string text) => Add(new()
    {
        ["update_type"] = "message_created",
        ["message"] = new JsonObject { ["sender"] = User(userId, name), ["body"] = new JsonObject { ["text"] = text } },
    });

    public void Press(long userId, string name, string payload) => Add(new()
    {
        ["update_type"] = "message_callback",
        ["callback"] = new JsonObject { ["user"] = User(userId, name), ["payload"] = payload, ["callback_id"] = Guid.NewGuid().ToString("N") },
    });

    /// <summary>Ждёт (не дольше <paramref name="seconds"/> секунд) отправленное ботом сообщение, подходящее под условие.</summary>
    public async Task<MaxSent?> WaitSentAsync(Func<MaxSent, bool> match, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(100))
            if (Sent.FirstOrDefault(match) is { } found) return found;
        return null;
    }

    private static JsonObject User(long id, string name) => new() { ["user_id"] = id, ["name"] = name };

    private void Add(JsonObject update)
    {
        lock (_lock)
        {
            _updates.Add(update);
            _arrived.TrySetResult();
        }
    }

    /// <summary>
    /// Ответ на me в этой замене всегда несёт user_id 1, тогда как настоящий API бота MAX отдаёт
    /// собственный id бота.
    /// </summary>
    private async Task AnswerAsync(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        JsonObject answer;
        if (request.Headers["Authorization"] != _token)
        {
            response.StatusCode = 401;
            answer = new() { ["code"] = "verify.token", ["message"] = "Invalid access_token" };
        }
        else answer = request.Url!.AbsolutePath.Trim('/') switch
        {
            "me" => new() { ["user_id"] = 1, ["first_name"] = _name, ["username"] = _username },
            "updates" => await UpdatesAsync(request),
            "messages" => Record(long.Parse(request.QueryString["user_id"]!), await BodyAsync(request)),
            "answers" => new() { ["success"] = true },
            _ => NotFound(response),
        };
        var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private static JsonObject NotFound(HttpListenerResponse response)
    {
        response.StatusCode = 404;
        return new() { ["code"] = "not.found", ["message"] = "Path not found" };
    }

    private static async Task<JsonObject> BodyAsync(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject ?? [];
    }

    /// <summary>События после маркера; если их нет — ждёт новых, пока не выйдет срок опроса (не дольше 5 секунд).</summary>
    private async Task<JsonObject> UpdatesAsync(HttpListenerRequest request)
    {
        var marker = int.TryParse(request.QueryString["marker"], out var m) ? m : 0;
        // Длинный опрос здесь обрезан до 5 секунд, тогда как настоящий API принимает и более
        // долгий timeout.
        var timeout = Math.Min(int.TryParse(request.QueryString["timeout"], out var t) ? t : 0, 5);
        Task arrived;
        lock (_lock)
        {
            if (_updates.Count <= marker) _arrived = new(TaskCreationOptions.RunContinuationsAsynchronously);
            arrived = _updates.Count > marker ? Task.CompletedTask : _arrived.Task;
        }
        await Task.WhenAny(arrived, Task.Delay(TimeSpan.FromSeconds(timeout)));
        lock (_lock)
            return new()
            {
                ["updates"] = new JsonArray([.. _updates.Skip(marker).Select(u => u.DeepClone())]),
                ["marker"] = _updates.Count,
            };
    }

    private JsonObject Record(long userId, JsonObject body)
    {
        var buttons = body["attachments"]?.AsArray().SelectMany(a => a?["payload"]?["buttons"]?.AsArray() ?? [])
            .SelectMany(row => row?.AsArray() ?? []).Select(b => b?["text"]?.GetValue<string>() ?? "").ToList() ?? [];
        lock (_lock) _sent.Add(new MaxSent(userId, body["text"]?.GetValue<string>() ?? "", buttons));
        // Возвращается только получатель, тогда как настоящий API отвечает на отправку всем
        // созданным сообщением (текст, время, отправитель и прочее).
        return new() { ["message"] = new JsonObject { ["recipient"] = new JsonObject { ["user_id"] = userId } } };
    }

    public void Dispose() => _http.Dispose();
}
