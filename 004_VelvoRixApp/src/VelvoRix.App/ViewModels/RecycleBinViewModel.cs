/*
 * Lists deleted records from the recycle-bin service and restores the selected one. Restore warns
 * and stops when nothing is selected. Otherwise it runs the service call through Permit.RunAsync
 * and then reloads the list.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Корзина — удалённые записи. Восстановление возвращает запись в справочник.</summary>
public partial class RecycleBinViewModel : ObservableObject, ILoadable
{
    private readonly RecycleBinService _recycleBin;

    public RecycleBinViewModel(RecycleBinService recycleBin)
    {
        _recycleBin = recycleBin;
        _items = [];
    }

    [ObservableProperty] private List<RecycleBinItem> _items;
    [ObservableProperty] private RecycleBinItem _selectedItem;

    public Task LoadAsync() => Refresh();

    [RelayCommand]
    private async Task Refresh()
    {
        Items = await _recycleBin.ListAsync();
    }

    [RelayCommand]
    private async Task Restore()
    {
        if (SelectedItem == null)
        {
            Dialogs.Warning("Выберите запись в списке.");
            return;
        }
        // Copied before awaiting, so the lambda restores the item that was selected when the
        // command ran.
        RecycleBinItem item = SelectedItem;
        await Permit.RunAsync(() => _recycleBin.RestoreAsync(item));
        await Refresh();
    }
}
