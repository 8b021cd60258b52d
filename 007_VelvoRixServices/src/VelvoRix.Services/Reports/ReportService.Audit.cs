/*
 * Builds the action-log report by reading audit rows for the chosen days through the audit
 * service, capped at AuditLimit rows. Each row is copied into a six-column table, and a note is
 * added that either warns about the cap or explains where per-order changes are shown. A caption
 * helper for payment kinds sits alongside it.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>Журнал действий за период, новые сверху.</summary>
    public async Task<ReportTable> AuditLogAsync(DateTime from, DateTime to)
    {
        var (start, end) = Range(from, to);
        // Range returns an exclusive end at the next midnight, so one tick less gives an inclusive
        // upper bound that still covers the whole last day.
        var rows = await _audit.QueryAsync(start, end.AddTicks(-1), null, null, AuditLimit);
        var table = new ReportTable("Журнал действий", Period(from, to), [
            new("Когда", ReportColumnKind.DateTime), new("Кто", ReportColumnKind.Text), new("Действие", ReportColumnKind.Text),
            new("Раздел", ReportColumnKind.Text), new("Что", ReportColumnKind.Text), new("Изменения", ReportColumnKind.Text)]);
        foreach (var row in rows)
            table.Add(row.Timestamp, row.Employee, row.Action, row.EntityType, row.EntityTitle, row.Details);
        // A count equal to the limit may mean rows were cut off, so reaching the limit exactly
        // already shows the warning.
        table.Notes.Add(rows.Count >= AuditLimit
            ? $"Показаны последние {AuditLimit:#,0} записей — выберите период короче, чтобы увидеть остальные."
            : "Новые сверху. Кто менял один наряд — в наряде, вкладка «Изменения».");
        return table;
    }

    /// <summary>
    /// Any kind not listed here, including values added to the enum later, falls into the
    /// work-order payments caption.
    /// </summary>
    static string PaymentCaption(PaymentKind kind) => kind switch
    {
        PaymentKind.Advance => "Авансы клиентов",
        PaymentKind.AdvanceRefund => "Возвраты авансов",
        PaymentKind.Refund => "Возвраты оплат",
        _ => "Оплаты нарядов",
    };
}
