/*
 * Records that shape salary data for display: SalaryLineView formats one payslip line, SalaryRow
 * sums one employee's lines, and SalaryPeriodView sums the rows. Totals are recomputed from the
 * lists on every access.
 */
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

// —— Зарплата ———————————————————————————————————————————————

/// <summary>Одна строка расчётного листка. Денежные величины — копейки, со знаком.</summary>
public sealed record SalaryLineView(
    SalaryLineKind Kind,
    long Base,
    decimal? Percent,
    long Amount,
    string Text,
    int? WorkOrderId = null,
    DateTime? Day = null,
    long? Hours = null)
{
    public string KindCaption => AuditFormatter.EnumCaption(Kind);

    /// <summary>
    /// When Hours is present it is shown instead of Base, and a zero Base shows as empty.
    /// </summary>
    public string BaseText => Hours is { } h
        ? NormHours.Format(h) + " ч"
        : Base == 0 ? "" : Money.FormatShort(Base);

    public string PercentText => Percent is { } p ? $"{p:0.##} %" : "";

    // Основное не комкаем, выключку оттесняем вправо — иначе «— выключка…» прилипает к ставке и не
    // понять, за что она.
    public string Lead => Short(Split.Left < 0 ? Text : Text[..Split.Left]);

    public string? Rest => Split.Left < 0 ? null : "— " + Short(Text[(Split.Left + Split.Len)..]);

    /// <summary>
    /// Splits Text at whichever of ": " or " — " comes first; for "Ставка: 500,00 ₽ — выключка" the
    /// colon wins, so Lead is "Ставка" and Rest is "— 500 ₽ — выключка". Left is -1 when neither
    /// separator occurs.
    /// </summary>
    private (int Left, int Len) Split
    {
        get
        {
            var c = Text.IndexOf(": ", StringComparison.Ordinal);
            var d = Text.IndexOf(" — ", StringComparison.Ordinal);
            if (c >= 0 && (d < 0 || c < d)) return (c, 2);
            return d < 0 ? (-1, 0) : (d, 3);
        }
    }

    /// <summary>
    /// Drops zero kopecks only after a digit, so "1 200,00 ₽" becomes "1 200 ₽" and "12,50 ₽" stays
    /// as it is.
    /// </summary>
    private static string Short(string text) => Regex.Replace(text, @"(\d),00 ₽", "$1 ₽");

    public bool IsSpecial => Kind == SalaryLineKind.SpecialPay;
    public bool IsDeduction => Kind == SalaryLineKind.ShortageDeduction;
}

/// <summary>Начисление одного сотрудника за период.</summary>
public sealed record SalaryRow(
    Employee Employee,
    SalaryTerms Terms,
    List<SalaryLineView> Lines,
    long PaidInPeriod,
    long DebtAtEnd)
{
    public long Total => Lines.Sum(l => l.Amount);

    public int SpecialCount => Lines.Count(l => l.IsSpecial);
    public long SpecialTotal => Lines.Where(l => l.IsSpecial).Sum(l => l.Amount);
    public bool HasSpecial => SpecialCount > 0;

    /// <summary>
    /// A plus sign is added only for a positive sum.
    /// </summary>
    public string SpecialText => HasSpecial
        ? $"{SpecialCount} шт · {(SpecialTotal > 0 ? "+" : "")}{Money.FormatRubShort(SpecialTotal)}"
        : "";
}

public sealed record SalaryPeriodView(
    DateTime From,
    DateTime To,
    DateTime AccruedTill,
    long WorksRevenue,
    long PartsIncome,
    List<SalaryRow> Rows)
{
    public long Total => Rows.Sum(r => r.Total);
    /// <summary>
    /// AccruedTill before To marks a period not yet fully accrued.
    /// </summary>
    public bool IsUnfinished => AccruedTill < To;
    /// <summary>
    /// A one-day period shows a single date.
    /// </summary>
    public string Caption => From == To ? $"{From:dd.MM.yyyy}" : $"{From:dd.MM.yyyy} — {To:dd.MM.yyyy}";
}
