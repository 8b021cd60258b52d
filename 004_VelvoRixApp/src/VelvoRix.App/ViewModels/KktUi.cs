using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// То, чем окна денег показывают работу кассы.
/// </summary>
internal static class KktUi
{
    /// <summary>
    /// Касса из контейнера приложения; вне приложения её нет.
    /// </summary>
    private static KktService? Kkt => App.Current is App ? App.Services.GetRequiredService<KktService>() : null;

    /// <summary>
    /// После проведения оплаты: если чек не пробит, предложить пробить его ещё раз и доложить, как вышло.
    /// Без кассы возвращает <c>null</c>.
    /// </summary>
    public static async Task<string?> AfterAsync(int? paymentId)
    {
        if (paymentId is null || Kkt is not { } kkt) return null;
        var check = (await kkt.ChecksOfAsync([paymentId.Value]))
            .GetValueOrDefault(paymentId.Value);

        while (check is { State: FiscalCheckState.Pending or FiscalCheckState.Failed })
        {
            if (!Dialogs.Confirm(check.State == FiscalCheckState.Pending
                    ? $"Деньги записаны, чек ещё пробивается:\n{check.Error}\n\nСпросить кассу ещё раз?"
                    : $"Деньги записаны, но чек не пробит:\n{check.Error}\n\nПробить чек ещё раз?", false))
                return "Чек не пробит — он ждёт в «Деньги» → «Непробитые чеки».";
            check = await TryPrintAsync(kkt, check);
            if (check.OutcomeUnknown)
                return "Чек не пробит — он ждёт в «Деньги» → «Непробитые чеки».";
        }

        return check?.State == FiscalCheckState.Done
            ? $"{(check.Kind == FiscalCheckKind.Return ? "Чек возврата" : "Чек")} № {check.Number} пробит."
            : null;
    }

    /// <summary>
    /// Пробить чек, а если касса не сказала, вышел ли он, — спросить кассира: отметить пробитым,
    /// пробить заново или решить позже.
    /// </summary>
    public static async Task<FiscalCheck> TryPrintAsync(KktService kkt, FiscalCheck check)
    {
        var result = await kkt.PrintAsync(check.Id, anew: false);
        if (!result.OutcomeUnknown) return result;
        switch (Dialogs.Choose(
            $"{result.Error}\n\nВышел ли этот чек?",
            "Чек вышел…", "Чека нет — пробить заново", "Решу позже"))
        {
            case 0:
            {
                FiscalCheck? marked = null;
                var form = new NameEditorViewModel(
                    "Чек вышел", "Номер чека (с ленты кассы или из ОФД)", null,
                    async form =>
                    {
                        if (!int.TryParse(form.Name.Trim(), out var number) || number <= 0)
                            throw new ServiceException("Номер чека — число, оно напечатано на самом чеке.");
                        marked = await kkt.MarkPrintedAsync(check.Id, number);
                    })
                { SubmitText = "Отметить пробитым" };
                return EditDialog.Open(form) && marked is not null ? marked : result;
            }
            case 1:
                return await kkt.PrintAsync(check.Id, anew: true);
            default:
                return result;
        }
    }

    /// <summary>
    /// Подпись чека рядом с оплатой в наряде: номер, «не пробит» или ничего, если чека нет.
    /// </summary>
    public static string? Text(FiscalCheck? check) => check is null || check.State == FiscalCheckState.Dropped ? null
        : check.State == FiscalCheckState.Done
            ? check.Kind == FiscalCheckKind.Return ? $"возврат № {check.Number}" : $"№ {check.Number}"
            : "не пробит";

    /// <summary>Подписывает строки оплат одним запросом.</summary>
    public static async Task FillAsync(IEnumerable<Payment> payments)
    {
        if (Kkt is not { } kkt) return;
        var rows = payments.ToList();
        var checks = await kkt.ChecksOfAsync(rows.Select(p => p.Id).ToList());
        foreach (var payment in rows)
            payment.CheckText = Text(checks.GetValueOrDefault(payment.Id));
    }
}
