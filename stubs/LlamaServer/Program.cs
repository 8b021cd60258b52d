// Простая замена llama-server (llama.cpp) для тестов: языковой модели здесь нет.
// Слушает 127.0.0.1:--port, отвечает на GET /health и POST /v1/chat/completions. Ответ собирается по JSON-схеме
// из response_format и по тексту вопроса: строки «— …» вопроса (или части сказанного через запятую и с новой строки) —
// строки массива, массив объектов — объект на строку; слова в «…» — сказанное; поле, которое вопрос описывает как
// фамилию или имя, получает слова сказанного с большой буквы, поле, которого вопрос не описывает, — само сказанное
// (у объекта массива — его строку), прочее — пусто.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

string? Arg(string name) => Array.IndexOf(args, name) is >= 0 and var i && i + 1 < args.Length ? args[i + 1] : null;

if (args.Contains("--list-devices"))
{
    Console.WriteLine("Available devices:"); // видеокарт здесь нет
    return 0;
}
if (Arg("--model") is not { } model || !File.Exists(model))
{
    Console.Error.WriteLine($"error: failed to load model '{Arg("--model")}'");
    return 1;
}

// Kestrel, а не HttpListener: тот падает, если /health стучится в самый миг запуска.
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://{Arg("--host") ?? "127.0.0.1"}:{Arg("--port") ?? "8080"}");
app.Run(async context =>
{
    var (code, body) = context.Request.Path.Value switch
    {
        "/health" => (200, new JsonObject { ["status"] = "ok" }),
        "/v1/chat/completions" when context.Request.Method == "POST" => Complete(
            JsonNode.Parse(await new StreamReader(context.Request.Body, Encoding.UTF8).ReadToEndAsync())!),
        _ => (404, new JsonObject { ["error"] = new JsonObject { ["message"] = "File Not Found" } }),
    };
    context.Response.StatusCode = code;
    context.Response.ContentType = "application/json; charset=utf-8";
    await context.Response.Body.WriteAsync(Encoding.UTF8.GetBytes(body.ToJsonString(Plain)));
});
await app.StartAsync();
Console.Error.WriteLine("server is listening");
await app.WaitForShutdownAsync();
return 0;

static (int, JsonObject) Complete(JsonNode request)
{
    var prompt = request["messages"]!.AsArray().Last(m => (string?)m?["role"] == "user")?["content"]!.GetValue<string>();
    var schema = request["response_format"]?["json_schema"]?["schema"] ?? request["response_format"]?["schema"];
    var answer = schema is null ? prompt : Fill(schema, prompt)!.ToJsonString(Plain);
    return (200, new JsonObject
    {
        ["object"] = "chat.completion",
        ["choices"] = new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["finish_reason"] = "stop",
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = answer },
        }),
    });
}

static JsonNode? Fill(JsonNode schema, string prompt, string name = "")
{
    var quoted = Regex.Matches(prompt, "«([^«»]*)»");
    var said = quoted.Count > 0 ? quoted[^1].Groups[1].Value : prompt;
    var items = schema["items"]?["type"]?.GetValue<string>();
    switch ((string?)schema["type"])
    {
        case "object":
            var result = new JsonObject();
            foreach (var (key, property) in schema["properties"]?.AsObject() ?? [])
                result[key] = Fill(property!, prompt, key);
            return result;
        case "array" when items is "string" or "object":
            var lines = prompt.Split('\n').Where(l => l.StartsWith("— ")).Select(l => l[2..].Trim() + ".").ToList();
            if (lines.Count == 0) lines = said.Split(',', '\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return new JsonArray(lines.Take((int?)schema["maxItems"] ?? lines.Count)
                .Select(l => items == "string" ? l : Fill(schema["items"]!, l)).ToArray());
        case "array":
            return new JsonArray();
        case "integer" or "number":
            return 0;
        case "string" when schema["enum"] is JsonArray values:
            return values.FirstOrDefault(v => said.Contains((string)v!, StringComparison.OrdinalIgnoreCase))?.DeepClone()
                ?? values[^1]!.DeepClone();
        default:
            var described = Regex.Match(prompt, Regex.Escape(name) + @" — ([^;]*)");
            if (name.Length > 0 && !described.Success) return said;
            if (name.Length == 0 || !Regex.IsMatch(described.Groups[1].Value, "фамили|имя")) return "";
            return string.Join(' ', Regex.Matches(said, @"\p{L}+").Skip(1).Select(m => m.Value).Where(w => char.IsUpper(w[0])));
    }
}

partial class Program
{
    // Как настоящий сервер: русские буквы в JSON — как есть, не \uXXXX.
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
