using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Заголовок дня в денежном журнале Окна Автопочты.
/// </summary>
/// <param name="Date">День, к которому относится движение или итог.</param>
/// <param name="Title">Заголовок дня.</param>
/// <param name="Note">Комментарий дня.</param>
/// <param name="Totals">Итоги дня строкой.</param>
public sealed record MoneyDay(DateTime Date, string Title, string Note, string Totals);

/// <summary>Плашка счёта: название, сумма и сам счёт.</summary>
/// <param name="Name">Подпись плашки.</param>
/// <param name="Sum">Сумма на счёте.</param>
/// <param name="Account">Счёт.</param>
public sealed record CashTile(string Name, long Sum, CashAccount Account)
{
    /// <summary>Сумма в коротком виде; отрицательная получает знак «−».</summary>
    public string Figure => Sum >= 0 ? Money.FormatShort(Sum) : "−" + Money.FormatShort(-Sum);

    public override string ToString() => Name + ": " + Figure + " ₽";
}

/// <summary>Строка денежного журнала.</summary>
public sealed class MoneyRow
{
    /// <summary>Исходная строка журнала.</summary>
    public required MoneyJournalRow Row { get; init; }

    /// <summary>День, к которому относится строка.</summary>
    public required MoneyDay Day { get; init; }

    /// <summary>Текст до тире <c>—</c>; у перемещений «Перемещение».</summary>
    public required string Title { get; init; }

    /// <summary>Текст после тире; <c>null</c>, если тире нет.</summary>
    public string? Detail { get; init; }

    /// <summary>Подпись счёта.</summary>
    public required string Account { get; init; }

    /// <summary>Сумма; у перемещений без знака, у остальных со знаком.</summary>
    public required string AmountText { get; init; }

    /// <summary>Строка показывается как перемещение.</summary>
    public bool IsMerged { get; init; }

    /// <summary>Столбик отметки времени; даты в нём нет.</summary>
    public string Time => Row.Date.ToString("HH:mm");

    public bool IsDeleted => Row.IsDeleted;

    public string DeletedText => Row.DeletedText;

    /// <summary>Направление движения: приход, расход или перемещение.</summary>
    public required MoneyDirection Direction { get; init; }

    /// <summary>Значок в первом столбике: стрелка для прихода и расхода, иной знак для перемещения.</summary>
    public string Glyph => Direction switch
    {
        MoneyDirection.In => "\uE74B",
        MoneyDirection.Out => "\uE74A",
        _ => "\uE8AB",
    };

    /// <summary>Строка журнала: заголовок до тире, подробность после тире и сумма.</summary>
    public static MoneyRow Of(MoneyJournalRow row, MoneyDay day, string account, bool merged)
    {
        // Direction comes from the operation kind, not from the merged flag, so a transfer counts
        // as Transfer whatever its amount sign.
        var isTransfer = row.OperationKind is CashOperationKind.TransferOut or CashOperationKind.TransferIn;
        var what = row.What;
        // Only the first " — " splits the text, and later dashes stay in the detail. The detail
        // skips all 3 separator characters, so "A — b" gives title "A" and detail "b".
        var cut = what.IndexOf(" — ", StringComparison.Ordinal);
        var title = cut < 0 ? what : what[..cut];
        var detail = cut < 0 ? null : what[(cut + 3)..];
        // A merged row keeps the detail parsed above and only swaps its title.
        if (merged) title = "Перемещение";
        // Math.Abs throws OverflowException for long.MinValue.
        var formatted = Money.FormatRubShort(Math.Abs(row.Amount));
        // Zero gets "+". The minus is U+2212, matching CashTile.Figure. Merged rows show no sign
        // because the title already says it is a transfer.
        var amount = merged ? formatted : (row.Amount >= 0 ? "+" : "−") + formatted;
        return new MoneyRow
        {
            Row = row,
            Day = day,
            Title = title,
            Detail = detail,
            Account = account,
            IsMerged = merged,
            Direction = isTransfer ? MoneyDirection.Transfer : row.Amount >= 0 ? MoneyDirection.In : MoneyDirection.Out,
            AmountText = amount,
        };
    }

    /// <summary>
    /// A null Detail concatenates as empty, which leaves two spaces in a row.
    /// </summary>
    public override string ToString() =>
        Title + " " + Detail + " " + Account + " " + Time + " " + AmountText;
}
