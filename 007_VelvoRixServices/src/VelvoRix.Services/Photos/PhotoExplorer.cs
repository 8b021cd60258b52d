using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Photos;

/// <summary>Настройки проводника «Фотографии заказов».</summary>
/// <param name="KeepDays">Срок хранения фото в днях.</param>
public sealed record PhotoSettings(int KeepDays)
{
    /// <summary>Доступные сроки — текст строится через TermText.</summary>
    public static readonly IReadOnlyList<int> Terms = [7, 14, 30, 90, 182, 365];

    /// <summary>Срок хранения по умолчанию — 3 месяца.</summary>
    public static readonly PhotoSettings Default = new(90);

    /// <summary>"неделю" / "2 недели" / "месяц" / … / "год" / "N дн." — текст шагов по срокам.</summary>
    public static string TermText(int days) => days switch
    {
        7 => "неделю",
        14 => "2 недели",
        30 => "месяц",
        90 => "3 месяца",
        182 => "полгода",
        365 => "год",
        _ => $"{days} дн.",
    };
}

/// <summary>одна строка проводника: фото плюс его заказ, сотрудник и ПК</summary>
/// <param name="Away">где фото сейчас; null — оно здесь</param>
public sealed record PhotoRow(int Id, int OrderId, PhotoKind Kind,
    DateTime TakenAt, string Employee, string Pc, long Size, string? Away)
{
    /// <summary>фотография лежит здесь</summary>
    public bool Here => Away == null;

    /// <summary>русский текст вида фотографии</summary>
    public string KindText => Kind != default ? "Повреждение" : "Панель приборов";
}
