using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>«Выбрать клиента» — когда клиентов стало много, перебирать их в выпадающем списке нереально.
/// Поиск с подстановкой как набираешь (300 мс после остановки ввода). Устаревшие загрузки отсекаются
/// (<see cref="Infrastructure.Latest"/>): ответ на ранний запрос не перетирает список, собранный по позднему.
/// Создание прямо отсюда — вложенный <see cref="ClientEditorViewModel"/>: созданный клиент сразу становится выбранным.</summary>
public partial class ClientSelectViewModel : EditorViewModel
{
    private readonly ClientService clients;
    // Подстановка как набираешь.
    private readonly Infrastructure.Debouncer _debouncer = new(TimeSpan.FromMilliseconds(300));
    private readonly Infrastructure.Latest _latest = new();
    // По чему список собран последним — по нему Save понимает, что поле поиска ввели, а Enter нажали до
    // срабатывания подстановки (иначе форма закрывалась бы с выбором из ПРЕДЫДУЩЕГО списка).
    private string? _shownFor;

    public ClientSelectViewModel(ClientService clients)
    {
        this.clients = clients;
    }

    public override string Title => "Клиент";
    public override string SubmitCaption => "Выбрать";
    public override double DialogWidth => 820;

    [ObservableProperty] public partial string? Search { get; set; }
    [ObservableProperty] public partial List<ClientListItem> Results { get; set; } = [];
    [ObservableProperty] public partial ClientListItem? Selected { get; set; }

    /// <summary>Выбранный клиент — null, если диалог закрыли крестиком.</summary>
    public Client? Picked { get; private set; }

    /// <summary>Автомобиль, найденный по запросу, — null, когда по запросу авто не определился.</summary>
    public int? PickedCarId { get; private set; }

    partial void OnSearchChanged(string? value) => _debouncer.Run(LoadAsync);

    /// <summary>Перезагрузить список по введённому запросу.</summary>
    public async Task LoadAsync()
    {
        var seq = _latest.Next();
        var query = Search;
        var list = await clients.SearchAsync(query);
        if (!_latest.Is(seq)) return;
        _shownFor = query;
        Results = list;
        Selected = Results.FirstOrDefault(r => r.Client.Id == Selected?.Client.Id) ?? Results.FirstOrDefault();
    }

    /// <summary>Кнопка «Новый клиент»: завести карточку и сразу выбрать её.</summary>
    [RelayCommand]
    private async Task CreateClient()
    {
        var editor = new ClientEditorViewModel(clients, null);
        if (!Views.EditDialog.Open(editor) || editor.Saved is not { } client) return;
        Picked = client;
        Submit();
    }

    protected override async Task SaveAsync()
    {
        if (Picked == null)
        {
            // Enter из живого поиска: введённый запрос ещё мог не успеть обновить список (подстановка
            // отложена на 300 мс) — тогда выбор пришёлся бы на клиента из прежнего списка. Пересчитываем прямо здесь.
            if (!string.Equals(Search ?? "", _shownFor ?? "", StringComparison.Ordinal))
            {
                _debouncer.Cancel();
                await LoadAsync();
                Selected = Results.FirstOrDefault();
            }
            var picked = Selected ?? throw new ServiceException("Выберите клиента в списке или добавьте нового.");
            Picked = picked.Client;
            PickedCarId = picked.FoundCarId;
        }
    }

    /// <summary>Открыть форму выбора и дождаться результата: выбранный клиент, либо null, если «ничего не выбрано»
    /// (диалог закрыли крестиком).</summary>
    public static async Task<Client?> PickAsync(ClientService clients)
        => (await PickWithCarAsync(clients))?.Client;

    /// <summary>То же, плюс найденный по запросу автомобиль — null, когда ничего не выбрано, а внутри пары —
    /// автомобиль или null, если по запросу он не определился. <paramref name="search"/> — с чего начать поиск.</summary>
    public static async Task<(Client Client, int? CarId)?> PickWithCarAsync(ClientService clients,
        string? search = null)
    {
        var picker = new ClientSelectViewModel(clients) { Search = search };
        await picker.LoadAsync();
        if (!Views.EditDialog.Open(picker) || picker.Picked is not { } done) return null;
        return (done, picker.PickedCarId);
    }
}
