/*
 * Lists inventory documents dated within the From–To window into Items and builds a Russian
 * summary giving their count and how many are still unposted drafts. The New, Open and Delete
 * commands each do their work and then call LoadAsync again, so the list and summary reflect the
 * change. New asks in a dialog for a comment and either all products or one product group, creates
 * the record and opens it in the editor window. Delete refuses posted documents and asks for
 * confirmation before removing a draft.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Documents;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Журнал инвентаризаций за период.</summary>
public partial class InventoriesViewModel : ObservableObject, ILoadable
{
    private readonly InventoryService inventories;
    private readonly NamedReferenceService<ProductGroup> groups;

    public InventoriesViewModel(InventoryService inventories, NamedReferenceService<ProductGroup> groups)
    {
        this.inventories = inventories;
        this.groups = groups;
        // The default window is the last 90 days up to today, and LoadAsync falls back to the same
        // bounds if either date is cleared.
        From = System.DateTime.Today.AddDays(-90);
        To = System.DateTime.Today;
    }

    [ObservableProperty]
    private System.DateTime? from;

    [ObservableProperty]
    private System.DateTime? to;

    [ObservableProperty]
    private List<DocumentListItem> items = new();

    [ObservableProperty]
    private DocumentListItem? selected;

    [ObservableProperty]
    private string? summary;

    public async Task LoadAsync()
    {
        var oldItems = Items;
        // The upper bound is the last tick of the To day, so documents stamped at any time that
        // day are included: To = 5 March gives 5 March 23:59:59.9999999.
        var rows = await inventories.ListAsync(From?.Date ?? System.DateTime.Today.AddDays(-90), (To?.Date ?? System.DateTime.Today).Date.AddDays(1).AddTicks(-1));
        Items = Rows.Keep(oldItems, rows);
        // Drafts are the rows not yet posted; a count of zero leaves the draft part out of the
        // summary.
        var draftsCount = Items.Count(i => !i.IsPosted);
        Summary = Items.Count == 0
            ? "Инвентаризаций за период нет"
            : $"{Items.Count} {RuWords.Plural(Items.Count, "инвентаризация", "инвентаризации", "инвентаризаций")} за период"
              + (draftsCount > 0 ? $", не закончено: {draftsCount}" : "");
    }

    [RelayCommand]
    private Task Refresh() => LoadAsync();

    [RelayCommand]
    private async Task New()
    {
        var groups = await this.groups.ListAsync();
        var choice = new NameEditorViewModel("Новая инвентаризация", "Комментарий (например, «стеллаж 3»)", null, _ => Task.CompletedTask)
        {
            ChoiceCaption = "Что пересчитываем",
            Choices = ["Все товары", .. groups.Select(g => g.Name)]
        };
        // The whole-catalogue option is preselected, so confirming the dialog without changes
        // counts all products.
        choice.Choice = "Все товары";
        if (!EditDialog.Open(choice))
        {
            return;
        }

        // A choice that matches no group name, such as the all-products option, yields a null
        // group id; if two groups share a name, the first one listed is used.
        var group = groups.FirstOrDefault(g => g.Name == choice.Choice)?.Id;
        var record = await inventories.CreateAsync(group, choice.Name);
        // The record is opened straight away for counting, and the list is reloaded afterwards so
        // the new draft shows up.
        DocumentWindow.Open(await InventoryEditorViewModel.CreateAsync(inventories, record.Id));
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Open()
    {
        if (Selected is null)
        {
            Dialogs.Warning("Выберите инвентаризацию в списке.");
            return;
        }

        DocumentWindow.Open(await InventoryEditorViewModel.CreateAsync(inventories, Selected.Id));
        await LoadAsync();
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected is null)
        {
            Dialogs.Warning("Выберите инвентаризацию в списке.");
            return;
        }

        // Posted inventories stay in the journal; only unposted drafts may be removed.
        if (Selected.IsPosted)
        {
            Dialogs.Warning($"«{Selected.Title}» проведена — удалить можно только черновик.");
            return;
        }

        if (!Dialogs.Confirm($"Удалить черновик «{Selected.Title}»?", false))
        {
            return;
        }

        await inventories.DeleteAsync(Selected.Id);
        await LoadAsync();
    }
}
