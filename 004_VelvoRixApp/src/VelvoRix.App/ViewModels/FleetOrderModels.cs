/*
 * Presents one work order on a contract card, with status text derived from the order state, the
 * debt and the overdue flag. Zero amounts show a dash, the due date appears only while debt is
 * positive, and document numbers are marked when they belong to a combined fleet document.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;

namespace VelvoRix.App.ViewModels;

/// <summary>Наряд в карточке договора.</summary>
public sealed class ContractOrderView(ContractOrderRow row)
{
    public ContractOrderRow Row { get; } = row;

    public int Id => Row.Id;

    public DateTime Date => Row.Date;

    public string Car => Row.Car;

    /// <summary>
    /// Any status other than Closed reads "В работе". A closed order with nonzero debt reads
    /// "Просрочен" if overdue, else "В долг"; a closed order with zero debt reads "Оплачен".
    /// </summary>
    public string StatusText => Row.Status == WorkOrderStatus.Closed
        ? Row.Debt != 0 ? (Row.IsOverdue ? "Просрочен" : "В долг") : "Оплачен"
        : "В работе";

    public string Total => Money.FormatRub(Row.Total);

    public string Paid => Row.Paid == 0 ? "—" : Money.FormatRub(Row.Paid);

    public string Debt => Row.Debt == 0 ? "—" : Money.FormatRub(Row.Debt);

    /// <summary>
    /// Blank when there is no due date or the debt is zero or less.
    /// </summary>
    public string Due => Row.Due is { } due && Row.Debt > 0 ? due.ToString("dd.MM.yyyy") : "";

    public bool IsOverdue => Row.IsOverdue;

    public string Documents =>
        Row.DocNumber is { } number
            ? $"№ {number} от {Row.DocDate:dd.MM.yyyy}" + (Row.FleetDocumentId is not null ? " (сводный)" : "")
            : "";
}
