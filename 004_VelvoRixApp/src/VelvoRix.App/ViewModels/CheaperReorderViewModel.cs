/*
 * Shows suggestions to buy a part cheaper from another supplier, where each row can either be
 * reordered or dismissed. A reorder first asks for confirmation and then calls ReorderAsync. It
 * then removes the row and, depending on CanCancel, either offers to cancel the old position
 * through the supplier API or shows the service's cancel hint. While a reorder is awaited, IsBusy
 * blocks both commands. SaveAsync does nothing, because every change happens at once through the
 * commands.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Найденный способ заказать запчасть дешевле у другого поставщика.
/// </summary>
public partial class CheaperReorderViewModel(CheaperReorderService cheaper, List<ReorderSuggestion> suggestions) : EditorViewModel
{
    private readonly CheaperReorderService _cheaper = cheaper;

    public override string Title => "Выгодный перезаказ";
    public override double DialogWidth => 1100;
    public override string SubmitCaption => "Готово";

    [ObservableProperty]
    public partial List<CheaperRow> Items { get; set; } = suggestions.Select(s => new CheaperRow(s)).ToList();

    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }

    /// <summary>Был ли сделан перезаказ.</summary>
    public bool Changed { get; private set; }

    [RelayCommand]
    private async Task Reorder(CheaperRow row)
    {
        // The command parameter may be null. IsBusy stops a second reorder from starting while the
        // first is still awaiting the supplier.
        if (row == null || IsBusy) return;
        var s = row.Suggestion;
        if (!Dialogs.Confirm(
                $"Заказать «{s.ProductTitle}», {row.Quantity} шт., у «{s.ToSupplierName}» по {Money.FormatRub(s.Price)}" +
                $"{(s.Arrives is { } d ? $" (придёт {d:dd.MM.yyyy})" : "")}? Оплата — как в первом заказе.\n\n" +
                $"Позицию в заказе № {s.FromOrder} у «{s.FromSupplierName}» потом нужно отменить — программа предложит, как. " +
                "Цена в наряде не меняется."))
            return;

        IsBusy = true;
        Error = null;
        try
        {
            Status = $"Заказываю у «{s.ToSupplierName}»…";
            var done = await _cheaper.ReorderAsync(s);
            // Set right after the new order succeeds and before the cancel step, so the caller
            // learns that an order was placed even if the cancellation later fails.
            Changed = true;
            // A new list is assigned instead of removing from the same one, because the generated
            // setter raises change notification only for a different instance.
            Items = [.. Items.Where(i => i != row)];
            var text = $"Заказ № {string.Join(", ", done.Result.Numbers)} у «{s.ToSupplierName}» отправлен, приход № {done.Result.Receipt.Id}."
                       + (done.Result.Warning is { } w ? "\n" + w : "");
            // Отменить старую позицию — по API, если поставщик это умеет.
            if (done.CanCancel)
            {
                if (Dialogs.Confirm(text + $"\n\nОтменить позицию {s.Article} в заказе № {s.FromOrder} у «{s.FromSupplierName}» через API сейчас?"))
                {
                    Status = $"Отменяю у «{s.FromSupplierName}»…";
                    // The inner catch keeps a failed cancellation as a warning, so the order that
                    // was already sent is not reported through Error by the outer catch.
                    try
                    {
                        Dialogs.Info(await _cheaper.CancelOldAsync(s)
                                     + "\n\nВ старом приходе эта строка отмечена отменённой — поправьте приход.");
                    }
                    catch (ServiceException e)
                    {
                        Dialogs.Warning($"Не отменилось: {e.Message}\n\nОтмените позицию в личном кабинете поставщика.");
                    }
                }
                else Dialogs.Info($"Позицию в заказе № {s.FromOrder} у «{s.FromSupplierName}» отмените сами в личном кабинете — иначе запчасть придёт дважды.");
            }
            else Dialogs.Info(text + "\n\n" + done.CancelHint);
            Status = null;
        }
        catch (ServiceException e) { Status = null; Error = e.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task Dismiss(CheaperRow row)
    {
        if (row == null || IsBusy) return;
        // If DismissAsync throws, the next line is not reached and the row stays in the list.
        await _cheaper.DismissAsync(row.Suggestion);
        Items = [.. Items.Where(i => i != row)];
    }

    protected override Task SaveAsync() => Task.CompletedTask;
}
