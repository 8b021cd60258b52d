/*
 * Defines the editor for one row of the markup scale and the settings page that hosts the
 * reference-data tabs. The page gets every tab's view model through its constructor and loads only
 * the tab being shown. LoadAsync loads the selected tab, and changing SelectedTabIndex reloads the
 * newly chosen one. OpenAsync handles navigation to a client: it switches to the clients tab
 * without the automatic reload and lets the clients view model open the target.
 */
namespace VelvoRix.App.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Data.Entities;
using VelvoRix.Services;

/// <summary>Строка шкалы наценки: ставка действует начиная с указанной закупочной цены.</summary>
public partial class MarkupRuleEditorViewModel : EditorViewModel
{
    private readonly MarkupService _markup;
    private readonly MarkupRule? _rule;

    public MarkupRuleEditorViewModel(MarkupService markup, MarkupRule? rule)
    {
        _markup = markup;
        _rule = rule;
        // A new rule starts with empty text fields. An existing rule is converted with
        // Money.ToInput and Percent.Format, so the user edits its stored values as text.
        FromPrice = rule == null ? "" : Money.ToInput(rule.FromPrice);
        PercentText = rule == null ? "" : Percent.Format(rule.Percent);
        // A new rule defaults to rounding step 100. First throws if no entry in RoundingSteps has
        // the stored or default step.
        SelectedRounding = Roundings.First(r => r.Value == (rule?.RoundTo ?? 100));
    }

    public override string Title => _rule == null ? "Новая строка шкалы" : $"Наценка от {Money.FormatRub(_rule.FromPrice)}";

    [ObservableProperty] private string? fromPrice;
    [ObservableProperty] private string? percentText;
    [ObservableProperty] private Choice<long> selectedRounding;

    public IReadOnlyList<Choice<long>> Roundings { get; } = MarkupService.RoundingSteps
        .Select(s => new Choice<long>(s.Step, s.Label)).ToList();

    /// <summary>
    /// Id 0 is passed for a rule that is not yet stored. The texts are parsed only here, so a parse
    /// failure comes out of SaveAsync.
    /// </summary>
    protected override Task SaveAsync() => _markup.SaveRuleAsync(
        _rule?.Id ?? 0,
        Money.Parse(FromPrice, "Закупка от"),
        Percent.Parse(PercentText, "Наценка", 1000m),
        SelectedRounding.Value);
}

/// <summary>
/// Страница «Настройки → Справочники»: вкладки клиентов, сотрудников, должностей, работ, пакетов работ,
/// пунктов ТО, фраз для клиентов, поставщиков, каталога машин, единиц и групп товаров, касс и статей расходов.
/// Вкладка загружается при переключении на неё.
/// </summary>
public partial class ReferencesPageViewModel : ObservableObject, ILoadable, INavigationTarget, ITabbedPage
{
    /// <summary>
    /// These values match the first three cases of LoadTabAsync.
    /// </summary>
    public const int ClientsTab = 0;
    public const int EmployeesTab = 1;
    public const int PositionsTab = 2;

    /// <summary>
    /// Set only while OpenAsync switches tabs, so the change handler skips its reload and the
    /// clients tab is loaded only through Clients.OpenAsync.
    /// </summary>
    private bool _opening;

    public ReferencesPageViewModel(
        ClientsPageViewModel clients,
        EmployeesViewModel employees,
        PositionsViewModel positions,
        WorksViewModel works,
        WorkPackagesViewModel packages,
        MaintenanceItemsViewModel maintenance,
        ClientPhrasesViewModel phrases,
        SuppliersViewModel suppliers,
        CarCatalogViewModel cars,
        UnitsViewModel units,
        ProductGroupsViewModel productGroups,
        CashAccountsViewModel cashAccounts,
        ExpenseCategoriesViewModel expenseCategories)
    {
        Clients = clients;
        Employees = employees;
        Positions = positions;
        Works = works;
        Packages = packages;
        Maintenance = maintenance;
        Phrases = phrases;
        Suppliers = suppliers;
        Cars = cars;
        Units = units;
        ProductGroups = productGroups;
        CashAccounts = cashAccounts;
        ExpenseCategories = expenseCategories;
    }

    public ClientsPageViewModel Clients { get; }
    public EmployeesViewModel Employees { get; }
    public PositionsViewModel Positions { get; }
    public WorksViewModel Works { get; }
    public WorkPackagesViewModel Packages { get; }
    public MaintenanceItemsViewModel Maintenance { get; }
    public ClientPhrasesViewModel Phrases { get; }
    public SuppliersViewModel Suppliers { get; }
    public CarCatalogViewModel Cars { get; }
    public UnitsViewModel Units { get; }
    public ProductGroupsViewModel ProductGroups { get; }
    public CashAccountsViewModel CashAccounts { get; }
    public ExpenseCategoriesViewModel ExpenseCategories { get; }

    [ObservableProperty] private int selectedTabIndex;

    public Task LoadAsync() => LoadTabAsync(SelectedTabIndex);

    public async Task OpenAsync(object target)
    {
        // Any target that is not a ClientRef just loads the currently selected tab.
        if (target is not ClientRef)
        {
            await LoadAsync();
            return;
        }

        _opening = true;
        // For example, if the page is on tab 4 and a client link is opened, the index becomes 0
        // without a reload. If the page is already on tab 0, no change fires at all.
        SelectedTabIndex = ClientsTab;
        _opening = false;
        await Clients.OpenAsync(target);
    }

    partial void OnSelectedTabIndexChanged(int value)
    {
        if (!_opening)
            ReloadTab(value);
    }

    /// <summary>
    /// async void lets the synchronous change handler start the load without awaiting it.
    /// </summary>
    private async void ReloadTab(int index) => await LoadTabAsync(index);

    private async Task LoadTabAsync(int index)
    {
        // Index 9 loads units and then product groups, and index 10 loads cash accounts and then
        // expense categories. An index outside 0–10 loads nothing.
        switch (index)
        {
            case 0:
                await Clients.LoadAsync();
                break;
            case 1:
                await Employees.LoadAsync();
                break;
            case 2:
                await Positions.LoadAsync();
                break;
            case 3:
                await Works.LoadAsync();
                break;
            case 4:
                await Packages.LoadAsync();
                break;
            case 5:
                await Maintenance.LoadAsync();
                break;
            case 6:
                await Phrases.LoadAsync();
                break;
            case 7:
                await Suppliers.LoadAsync();
                break;
            case 8:
                await Cars.LoadAsync();
                break;
            case 9:
                await Units.LoadAsync();
                await ProductGroups.LoadAsync();
                break;
            case 10:
                await CashAccounts.LoadAsync();
                await ExpenseCategories.LoadAsync();
                break;
        }
    }
}
