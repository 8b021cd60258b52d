/*
 * Lets the user pick a new owner for a car: edits to the search text run a client search through a
 * debouncer, the results drop the current owner, and saving transfers the car to the selected
 * client.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Перенос автомобиля к другому клиенту: поиск по кабинету и выбор.</summary>
public partial class ClientPickerViewModel(ClientService clients, CarService cars,
    Car car, int currentOwnerId) : EditorViewModel
{
    readonly ClientService _clients = clients;
    readonly CarService _cars = cars;
    readonly Car _car = car;
    readonly int _currentOwnerId = currentOwnerId;   // себе переносить нельзя
    readonly Debouncer _debouncer = new(TimeSpan.FromMilliseconds(300));

    public override string Title => $"Новый владелец: {_car.Title}";
    public override string SubmitCaption => "Выбрать";

    [ObservableProperty]
    private string? _search;

    [ObservableProperty] private List<ClientListItem> _results = [];
    [ObservableProperty] private ClientListItem? _selected;

    /// <summary>
    /// The search runs through the debouncer rather than directly on each change of the text.
    /// </summary>
    partial void OnSearchChanged(string? value) => _debouncer.Run(LoadAsync);

    public async Task LoadAsync()
    {
        var found = await _clients.SearchAsync(Search);
        // Dropping the current owner keeps the same client from being offered as the transfer
        // target.
        Results = [.. found.Where(r => r.Client.Id != _currentOwnerId)];
    }

    protected override async Task SaveAsync()
    {
        // With nothing selected there is no target, so saving stops with a message.
        if (Selected is null)
            throw new ServiceException("Выберите нового владельца в списке. Если его ещё нет в базе — сначала добавьте клиента.");
        await _cars.TransferAsync(_car.Id, Selected.Client.Id);
    }
}
