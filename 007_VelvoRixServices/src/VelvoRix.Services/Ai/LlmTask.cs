using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace VelvoRix.Services.Ai;

/// <summary>
/// Один вопрос языковой модели: вид задания, текст, JSON-схема ответа и сколько токенов на ответ.
/// Записывается в базу как есть (задача для компьютера с моделью), поэтому только простые поля.
/// </summary>
public sealed record LlmTask(string Kind, string Prompt, string Schema, int MaxTokens)
{
    /// <summary>0 — модель отвечает одним и тем же на один и тот же вопрос.</summary>
    public double Temperature { get; init; }

    /// <summary>Штраф за повторы; 1 — без штрафа.</summary>
    public double RepeatPenalty { get; init; } = 1;

    /// <summary>Ключ ответа: тот же вопрос с теми же настройками — тот же ключ, и ответ берётся готовый.</summary>
    [JsonIgnore]
    public string Key => Kind + ":" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n",
        Prompt, Schema, MaxTokens.ToString(CultureInfo.InvariantCulture),
        Temperature.ToString(CultureInfo.InvariantCulture), RepeatPenalty.ToString(CultureInfo.InvariantCulture)))))[..32];

    /// <summary>Схема ответа строкой — так она хранится в задаче и уходит модели.</summary>
    public static string SchemaText(JsonObject schema) => schema.ToJsonString();
}

/// <summary>Где считает языковая модель.</summary>
public enum LlmPlace
{
    /// <summary>Нигде: модель не скачана и компьютер с ней не отмечен.</summary>
    None,

    /// <summary>На этом компьютере.</summary>
    Here,

    /// <summary>На другом компьютере: задачи идут через базу.</summary>
    Machine,
}

/// <summary>Сама модель на этом компьютере: скачана ли и ответ на задание.</summary>
public interface ILlmEngine
{
    bool IsInstalled { get; }

    Task<string> CompleteAsync(LlmTask task, CancellationToken cancel = default);
}
