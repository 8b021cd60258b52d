using System.Text.Json.Nodes;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using CheckKind = VelvoRix.Data.Entities.FiscalCheckKind;

namespace VelvoRix.Services.Kkt;

public sealed partial class KktService
{
    /// <summary>Чек к оплате наряда, а при <paramref name="offset"/> – к зачёту в него аванса.</summary>
    internal Task<CheckPlan?> PlanAsync(AppDbContext db, WorkOrder order, CashAccount desk, long amount, bool offset,
        IReadOnlyDictionary<int, IReadOnlyList<string>>? codes) =>
        offset ? PlanOffsetAsync(db, order.Id, amount, codes) : PlanOrderPaymentAsync(db, order.Id, desk, amount, codes);

    /// <summary>Чек возврата по оплате и пробитый чек, который он возвращает; <c>null</c> – возвращать нечего.</summary>
    internal async Task<(CheckPlan Plan, FiscalCheck Receipt)?> PlanReturnAsync(AppDbContext db, Payment payment)
    {
        List<FiscalCheck> printed = await db.FiscalChecks.AsNoTracking()
            .Where(c => c.PaymentId == payment.Id && c.State == FiscalCheckState.Done && c.Kind != CheckKind.Return)
            .OrderBy(c => c.Id).ToListAsync();
        List<int> ids = printed.Select(c => c.Id).ToList();
        List<int> returned = await db.FiscalChecks.AsNoTracking()
            .Where(c => c.ReturnOfId != null && ids.Contains(c.ReturnOfId.Value) && c.State != FiscalCheckState.Dropped)
            .Select(c => c.ReturnOfId!.Value).ToListAsync();
        if (printed.LastOrDefault(c => !returned.Contains(c.Id)) is not { } receipt || await PlaceForAsync() is not (_, var place))
        {
            return null;
        }

        CashAccount? desk = payment.CashAccountId is { } deskId ? await db.CashAccounts.FindAsync(deskId) : null;
        CheckDraft draft = new(receipt.Kind == CheckKind.Advance ? CheckKind.AdvanceReturn : CheckKind.Return, [],
            receipt.Cash, receipt.Electronic, receipt.Prepaid);
        return (new CheckPlan(place, Connection(place), draft, ByTerminal(desk, place)), receipt);
    }

    /// <summary>Деньги идут через терминал: оплата картой и терминал у этого места есть.</summary>
    private static bool ByTerminal(CashAccount? desk, KktPlace place) =>
        desk?.Type == CashAccountType.Card && place.Terminal is not null;

    /// <summary>Что стало с командой, ответ на которую не дошёл: KkmServer помнит результат по её IdCommand.
    /// <paramref name="wait"/> – ещё выполняющуюся команду ждать не дольше <see cref="StillRunningWait"/>.</summary>
    private async Task<(Sent Sent, KkmAnswer Answer)> SentAsync(KkmConnection connection, string idCommand, bool wait = true)
    {
        DateTime until = DateTime.UtcNow + (wait ? StillRunningWait : TimeSpan.Zero);
        while (true)
        {
            KkmAnswer asked = await _server.ExecuteAsync(connection, new JsonObject { ["Command"] = "GetRezult", ["IdCommand"] = idCommand });
            if (asked.Json["Rezult"] is not JsonObject rezult)
            {
                return (Sent.Lost, asked);
            }

            KkmAnswer answer = new(rezult);
            Sent sent = answer.Status switch { 0 => Sent.Printed, 2 => Sent.Refused, 1 or 4 => Sent.Running, _ => Sent.Lost };
            if (sent != Sent.Running || DateTime.UtcNow >= until)
            {
                return (sent, answer);
            }

            await Task.Delay(TimeSpan.FromSeconds(1));
        }
    }
}
