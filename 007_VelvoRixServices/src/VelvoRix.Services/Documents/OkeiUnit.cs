namespace VelvoRix.Services.Documents;

/// <summary>
/// Единица измерения по ОКЕИ: код и условное обозначение — графы 2 и 2а УПД и атрибуты ОКЕИ_Тов/НаимЕдИзм файла ЭДО.
/// </summary>
public sealed record OkeiUnit(string Code, string Name)
{
    public static OkeiUnit Piece { get; } = new("796", "шт");

    // Код, обозначение и то, как единицу пишут в справочнике.
    private static readonly (string Code, string Name, string[] Words)[] Known =
    [
        ("796", "шт", ["шт", "штука", "штук"]),
        ("112", "л", ["л", "литр", "литров"]),
        ("111", "мл", ["мл"]),
        ("166", "кг", ["кг", "килограмм"]),
        ("163", "г", ["г", "гр", "грамм"]),
        ("006", "м", ["м", "метр", "метров"]),
        ("715", "пар", ["пар", "пара"]),
        ("839", "компл", ["компл", "комплект", "к-т"]),
        ("778", "упак", ["упак", "уп", "упаковка"]),
        ("356", "ч", ["ч", "час"]),
    ];

    /// <summary>
    /// Единица по названию из справочника («шт.», «Литр», «к-т»). Без единицы — штуки;
    /// незнакомая — код «0000» (без кода по ОКЕИ) и название как есть.
    /// </summary>
    public static OkeiUnit For(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return Piece;

        var word = name.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (var (code, shortName, words) in Known)
            if (words.Contains(word))
                return code == Piece.Code ? Piece : new OkeiUnit(code, shortName);

        return new OkeiUnit("0000", name.Trim());
    }
}
