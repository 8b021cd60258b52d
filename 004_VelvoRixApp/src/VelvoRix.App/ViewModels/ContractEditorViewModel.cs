/*
 * Edits a fleet contract through form fields. The constructor fills them from an existing
 * contract, or for a new one uses today's date, 30 days' deferral, an active status and an empty
 * debt limit. PickClient sets the client and accepts only companies. SaveAsync checks the fields,
 * builds ContractData from them and passes it to FleetService, then keeps the returned contract in
 * Saved.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Fleet;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Редактор договора с автопарком.
/// </summary>
public partial class ContractEditorViewModel : EditorViewModel
{
    private readonly FleetService _fleet;
    private readonly ClientService _clients;
    private readonly FleetContract? _contract;

    public ContractEditorViewModel(FleetService fleet, ClientService clients, FleetContract? contract)
    {
        _fleet = fleet;
        _clients = clients;
        _contract = contract;

        // Stays null for a new contract until PickClient sets it, and SaveAsync refuses to save
        // without it.
        ClientId = contract?.ClientId;
        ClientName = contract?.Client?.Name;
        Number = contract?.Number;
        Date = contract?.Date ?? DateTime.Today;
        // Deferral is edited as text and parsed back in SaveAsync.
        PaymentDays = (contract?.PaymentDays ?? 30).ToString();
        // A contract without a limit, or a new one, shows an empty field rather than zero.
        DebtLimit = contract?.DebtLimit is { } limit ? Money.ToInput(limit) : "";
        IsActive = contract?.IsActive ?? true;
        Comment = contract?.Comment;
    }

    public override string Title => _contract is null ? "Новый договор с автопарком" : _contract.Title;

    /// <summary>Сохранённый договор — чтобы открыть карточку без повторной загрузки.</summary>
    public FleetContract? Saved { get; private set; }

    [ObservableProperty] private int? clientId;
    [ObservableProperty] private string? clientName;
    [ObservableProperty] private string? number;
    [ObservableProperty] private DateTime? date;
    [ObservableProperty] private string? paymentDays;
    [ObservableProperty] private string? debtLimit;
    [ObservableProperty] private bool isActive;
    [ObservableProperty] private string? comment;

    [RelayCommand]
    private async Task PickClient()
    {
        var client = await ClientSelectViewModel.PickAsync(_clients);
        if (client is null) return;
        // Private clients are rejected with a message; the previously chosen client and its name
        // stay unchanged.
        if (client.Type != ClientType.Company)
        {
            Error = $"«{client.Name}» — частное лицо. Договор автопарка — с организацией или ИП: поменяйте тип клиента в его карточке.";
            return;
        }
        // Clears the message left by an earlier rejected pick.
        Error = null;
        ClientId = client.Id;
        ClientName = client.Name;
    }

    protected override async Task SaveAsync()
    {
        if (ClientId is not { } clientId) throw new ServiceException("Выберите организацию — «Выбрать…».");
        // Only a null field becomes 0 days; blank or non-numeric text raises this message, while
        // negative numbers pass this check.
        if (!int.TryParse(PaymentDays?.Trim() ?? "0", out var paymentDays)) throw new ServiceException("Отсрочка — число дней, например 30.");
        var limit = Money.ParseOptional(DebtLimit, "Лимит долга");

        // Id 0 marks a new contract; Version comes from the loaded contract and stays null for a
        // new one. An empty date falls back to today.
        Saved = await _fleet.SaveAsync(new ContractData(
            _contract?.Id ?? 0, clientId, Number, Date ?? DateTime.Today,
            paymentDays, limit, IsActive, Comment)
        {
            Version = _contract?.Version,
        });
    }
}
