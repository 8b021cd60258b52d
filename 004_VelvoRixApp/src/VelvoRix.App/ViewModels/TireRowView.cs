/*
 * Wraps one TireStorageRow and turns its set, client, car and state into ready display strings for
 * one table row.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;
using VelvoRix.Services.Tires;

namespace VelvoRix.App.ViewModels;

public sealed record OrderChoice(int? Id, string Caption);

public sealed record TireFilter(TireState? State, string Caption);

//строка таблицы кладовки - набор с готовыми подписями
public sealed class TireRowView(TireStorageRow row)
{
    public TireStorageRow Row { get; } = row;
    public TireStorage Storage => Row.Storage;

    public int Number => Storage.Id;
    public string Client => Row.Client;

    /// <summary>
    /// Blank car or plate parts are skipped, so a missing plate leaves no trailing space.
    /// </summary>
    public string CarText => string.Join(" ", new[] { Row.Car, Row.Plate }.Where(x => !string.IsNullOrWhiteSpace(x)));

    public string SetText => $"{Storage.WheelCount} × {Storage.Size}, {TireStorageService.SeasonText(Storage.Season)}";

    public string SetSub => string.Join(" · ",
        new[] { Storage.OnRims ? "на дисках" : "без дисков", Storage.Tires }
            .Where(x => !string.IsNullOrWhiteSpace(x)));

    public string Until => Storage.Until.ToString("dd.MM.yyyy");

    /// <summary>
    /// For EndingSoon, StateText below counts Until minus today plus one: three days ahead shows 4
    /// days, while zero or fewer shows the last-day caption.
    /// </summary>
    public TireState State => Row.State;
    public bool IsIssued => Row.State == TireState.Issued;

    //до окончания считаем в днях крайнего дня включительно
    public string StateText => Row.State switch
    {
        TireState.Overdue => "просрочено " + Row.OverdueText,
        TireState.EndingSoon => (Storage.Until.Date - DateTime.Today).Days is var days && days > 0
            ? "ещё " + LicenseState.Days(days + 1)
            : "сегодня последний день",
        TireState.Issued => $"выдано {Storage.IssuedAt:dd.MM.yyyy}",
        _ => "лежит"
    };

    /// <summary>
    /// A positive row overdue fee wins; otherwise the storage's own fee is shown when set, and null
    /// means no fee line.
    /// </summary>
    public string? FeeText => Row.OverdueFee > 0 ? "доплата " + Money.FormatRub(Row.OverdueFee)
        : Storage.OverdueFee is { } fee ? "доплата " + Money.FormatRub(fee)
        : null;
}
