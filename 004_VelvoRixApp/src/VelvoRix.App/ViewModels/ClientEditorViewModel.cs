/*
 * Edits one client, new or existing: the constructor copies the given client's fields into
 * observable properties, or uses defaults (person type, Upd documents, empty name) when none is
 * given. The selected type drives the name and address captions. SaveAsync first asks the client
 * service for clients with the same phones and lets the user confirm or cancel. It then saves the
 * data with the loaded client's Id and Version and keeps the returned client in Saved.
 */
using System.ComponentModel.DataAnnotations;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class ClientEditorViewModel : EditorViewModel
{
    /// <summary>
    /// When Phone still equals this value, the primary phone is left out of the duplicate search
    /// and only Phone2 is checked.
    /// </summary>
    public string? ToldNewPhone { get; init; }

    private readonly ClientService _clients;
    private readonly Client? _client;

    public IReadOnlyList<Choice<ClientType>> Types { get; } =
        Enum.GetValues<ClientType>().Select(t => new Choice<ClientType>(t, AuditFormatter.EnumCaption(t))).ToList();

    public IReadOnlyList<Choice<ClosingDocs>> DocsChoices { get; } =
        Enum.GetValues<ClosingDocs>().Select(d => new Choice<ClosingDocs>(d, AuditFormatter.EnumCaption(d))).ToList();

    /// <summary>
    /// Changing the type also raises change notifications for IsCompany and both captions, so
    /// labels bound to them refresh.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsCompany), nameof(NameCaption), nameof(AddressCaption))]
    private Choice<ClientType> _selectedType;

    public bool IsCompany => SelectedType.Value == ClientType.Company;
    /// <summary>Заголовок поля названия/ФИО смотрит на выбранную ОПФ: это и есть подсказка «скопируйте из ЕГРЮЛ».</summary>
    public string NameCaption => IsCompany ? "Название организации (предприниматель — «ИП Фамилия Имя Отчество») *" : "ФИО *";
    public string AddressCaption => IsCompany ? "Адрес (юридический, как в ЕГРЮЛ / ЕГРИП)" : "Адрес";

    [ObservableProperty] private Choice<ClosingDocs> _selectedDocs;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string? _phone;
    [ObservableProperty] private string? _phone2;
    [ObservableProperty] private string? _email;
    [ObservableProperty] private string? _inn;
    [ObservableProperty] private string? _kpp;
    [ObservableProperty] private string? _address;
    [ObservableProperty] private string? _comment;

    public ClientMessengerViewModel Messenger { get; }

    public ClientEditorViewModel(ClientService clients, Client? client)
    {
        _clients = clients;
        _client = client;
        // First cannot fail here, because Types is built from every ClientType value.
        SelectedType = Types.First(t => t.Value == (client?.Type ?? ClientType.Person));
        Name = client?.Name ?? "";
        Phone = client?.Phone;
        Phone2 = client?.Phone2;
        Email = client?.Email;
        Inn = client?.Inn;
        Kpp = client?.Kpp;
        Address = client?.Address;
        Comment = client?.Comment;
        SelectedDocs = DocsChoices.First(d => d.Value == (client?.ClosingDocs ?? ClosingDocs.Upd));
        Messenger = ClientMessengerViewModel.For(client);
    }

    /// <summary>
    /// Shows the name as loaded, not the edited Name.
    /// </summary>
    public override string Title => _client is null ? "Новый клиент" : _client.Name;

    protected override async Task SaveAsync()
    {
        // An Id of 0 is sent when no client was loaded.
        var same = await _clients.FindSamePhoneAsync(_client?.Id ?? 0, Phone == ToldNewPhone ? null : Phone, Phone2);
        // Declining throws OperationCanceledException, so nothing is saved and Saved keeps its
        // previous value.
        if (same.Count > 0 && !Infrastructure.Dialogs.Confirm(
                "Клиент с таким телефоном уже есть: " + string.Join(", ", same) + ".\n\nВозможно, это тот же человек. Всё равно сохранить?", false))
            throw new OperationCanceledException();

        // Version comes from the loaded client and is null for a new one.
        Saved = await _clients.SaveAsync(new ClientData(_client?.Id ?? 0, SelectedType.Value, Name, Phone, Phone2,
            Email, Inn, Kpp, Address, Comment, SelectedDocs.Value) { Version = _client?.Version });
    }

    public Client? Saved { get; private set; }
}
