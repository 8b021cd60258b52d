/*
 * Shared base for reference lists. LoadAsync fetches every row into _all through the subclass's
 * LoadItemsAsync, and ApplyFilter derives the visible Items from it. Changing the search text
 * re-filters in memory without fetching again. Add, Edit and Delete go through subclass hooks and
 * reload the whole list afterwards.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Основа справочников: загрузка списка, выделенная строка, добавление/правка/удаление через <see cref="EditorViewModel"/>.
/// </summary>
public abstract partial class ListViewModel<T> : ObservableObject, ILoadable where T : class
{
    protected abstract Task<List<T>> LoadItemsAsync();
    protected abstract Task<EditorViewModel> CreateEditorAsync(T item);
    protected abstract Task DeleteItemAsync(T item);
    protected abstract string? DeleteQuestion(T item);

    /// <summary>Загружает список заново; вызывающий оборачивает сбой (свой способ показать предупреждение).</summary>
    public async Task LoadAsync()
    {
        // Each load replaces the full list, so the current search and filter are applied again.
        _all = await LoadItemsAsync();
        ApplyFilter();
    }

    [RelayCommand]
    private async Task Add()
    {
        // Null passed to the editor factory stands for a new item; the list reloads only when the
        // dialog reports success.
        if (EditDialog.Open(await CreateEditorAsync(null!)))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task Edit()
    {
        if (Selected == null)
        {
            Dialogs.Warning("Выберите строку в списке.");
            return;
        }
        if (EditDialog.Open(await CreateEditorAsync(Selected)))
            await LoadAsync();
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Selected == null)
        {
            Dialogs.Warning("Выберите строку в списке.");
            return;
        }
        // The subclass supplies the confirmation text; declining leaves the list as it is.
        if (!Dialogs.Confirm(DeleteQuestion(Selected), false))
            return;
        await DeleteItemAsync(Selected);
        // After a delete the whole list is fetched again instead of removing the single row
        // locally.
        await LoadAsync();
    }

    [ObservableProperty]
    private List<T> items = new();

    [ObservableProperty]
    private T? selected;

    [ObservableProperty]
    private string? search;

    partial void OnSearchChanged(string? value) => ApplyFilter();

    /// <summary>
    /// Full unfiltered result of the last load; Items is always derived from it.
    /// </summary>
    private List<T> _all = new();

    /// <summary>Отбор и поиск по загруженному списку.</summary>
    protected void ApplyFilter() => Items = Rows.Keep(Items, TypedSearch.Filter(_all.Where(Filter), Search, Matches));

    /// <summary>Совпадает ли строка с текстом поиска; справочники переопределяют.</summary>
    protected virtual bool Matches(T item, string search) => false;

    /// <summary>
    /// By default every row passes; subclasses narrow the list before the search is applied.
    /// </summary>
    protected virtual bool Filter(T item) => true;

    protected static bool Has(string? text, string search) => TypedSearch.Has(text, search);
}
