using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvoRix.Services.Kkt;

// Общая часть ответа KkmServer: «Status», «Error» и сам объект как есть:
// нам нужно лишь несколько полей, а не схема протокола целиком.

public sealed record KkmAnswer(JsonObject Json)
{
    /// <summary>
    /// A missing or non-numeric Status reads as 2, so Ok stays false.
    /// </summary>
    public int Status => Int("Status") ?? 2;

    public string? Error => Text("Error");

    /// <summary>
    /// Status 0 with any Error text still counts as a failure.
    /// </summary>
    public bool Ok => Status == 0 && string.IsNullOrWhiteSpace(Error);

    /// <summary>
    /// Non-string values come back as their JSON text, so a number 5 becomes "5".
    /// </summary>
    public string? Text(string name) => Json[name] is JsonValue v && v.TryGetValue<string>(out var text)
        ? text : Json[name]?.ToString();

    // В числе нередко кладут строку.
    public int? Int(string name) => Json[name] is not JsonValue v ? null
        : v.TryGetValue<int>(out var number) ? number
        : v.TryGetValue<long>(out var longNumber) ? (int)longNumber
        : v.TryGetValue<string>(out var text) && int.TryParse(text, out var parsed) ? parsed : null;

    /// <summary>
    /// Returns itself on success so calls can chain. Otherwise the Error text, or the status name
    /// when there is none, becomes the message.
    /// </summary>
    public KkmAnswer DemandOk(string what) => Ok ? this
        : throw new KktException(what + ": " + (string.IsNullOrWhiteSpace(Error)
            ? "KkmServer ответил «" + StatusText + "»"
            : Error!.Trim()));

    private string StatusText => Status switch
    {
        1 => "выполняется",
        3 => "команда не найдена",
        4 => "команда не запущена",
        _ => "ошибка",
    };
}
