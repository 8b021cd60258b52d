/*
 * Two list screens built on ListViewModel: one for price-list works and one for cash accounts. The
 * works screen has a group panel, per-group hour rate and executors, and Excel norm import.
 * LoadItemsAsync re-reads the pricing settings and rebuilds the group panel between an all-works
 * entry and a no-group entry. It then restores the previous selection and returns every work,
 * which Filter and Matches narrow by group and search text. Commands that save data finish with
 * LoadAsync so the panel and list show the stored state. Cash accounts are edited through a
 * generic name editor with a type choice and an active flag, and deleting them is refused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Работы прайса.</summary>
public partial class WorksViewModel : ListViewModel<Work>
{
    readonly WorkCatalogService works;
    readonly NamedReferenceService<WorkGroup> groups;
    readonly EmployeeService employees;
    readonly NormHoursService normHours;
    readonly WorkNormsImportService normsImport;

    /// <summary>Список групп для рамки слева, первым — «Все работы».</summary>
    [ObservableProperty]
    List<WorkGroupFilter> _groups = [All];

    /// <summary>В какой группе искать. Смена группы сразу перефильтровывает список.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(GroupExecutorsText), nameof(GroupRateText))]
    WorkGroupFilter _selectedGroup = All;

    /// <summary>Настройки цен: считаются работы по нормо-часам или по ценам и по какой цене нормо-часа.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ByHours), nameof(GroupRateText))]
    NormHoursSettings _pricing = new(false, 0);

    /// <summary>
    /// Shared panel entries with a null Group. All has AllWorks set and lets every work through
    /// Filter; NoGroup has it cleared, so Filter keeps only works whose WorkGroupId is null.
    /// </summary>
    static readonly WorkGroupFilter All = new("Все работы", null, true);
    static readonly WorkGroupFilter NoGroup = new("Без группы", null, false);

    public WorksViewModel(WorkCatalogService works, NamedReferenceService<WorkGroup> groups, EmployeeService employees,
        NormHoursService normHours, WorkNormsImportService normsImport)
    {
        this.works = works;
        this.groups = groups;
        this.employees = employees;
        this.normHours = normHours;
        this.normsImport = normsImport;
    }

    /// <summary>Импорт норм работ из таблицы Excel.</summary>
    [RelayCommand]
    private async Task LoadNorms()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Нормы работ — таблица Excel",
            Filter = "Таблица Excel (*.xlsx;*.xls)|*.xlsx;*.xls"
        };
        // ShowDialog returns a nullable bool; a null result is treated like Cancel.
        if (!dialog.ShowDialog().GetValueOrDefault()) return;

        try
        {
            // The table is only read here. Nothing is written until ApplyAsync, so every cancel
            // below leaves the data untouched.
            NormsFile file = await normsImport.ReadAsync(dialog.FileName);
            // With no rows that carry a norm, the import stops here, but the unreadable lines are
            // still reported.
            if (file.Rows.Count == 0)
            {
                Dialogs.Warning("В таблице нет ни одной работы с нормой." + Skipped(file));
                return;
            }

            // The text follows the Pricing loaded by the last LoadItemsAsync, not a fresh read of
            // the settings.
            string how = Pricing.ByHours
                ? "Работы считаются по нормо-часам — цены пересчитаются по норме (кроме работ с фиксированной ценой)."
                : "Работы считаются по ценам — цены не изменятся, нормы просто сохранятся.";

            bool replace;
            // When every row matches a work in the price list there is nothing to add, so a yes/no
            // question is enough and replace stays false.
            if (file.Unknown == 0)
            {
                if (!Dialogs.Confirm($"В таблице работ с нормой: {file.Rows.Count}, все есть в прайсе. Поставить им нормы?\n\n{how}{Skipped(file)}", false)) return;
                replace = false;
            }
            else
            {
                // Choose returns the index of the pressed button; a negative value is handled as a
                // closed dialog.
                int choice = Dialogs.Choose(
                    $"В таблице работ с нормой: {file.Rows.Count}. Есть в прайсе: {file.Known} — норма встанет им. " +
                    $"Нет в прайсе: {file.Unknown}.\n\n{how}{Skipped(file)}",
                    "Поставить нормы и добавить новые работы", "Только поставить нормы", "Отмена");
                if (choice < 0 || choice == 2) return;
                // Only the first button, which also adds works missing from the price list, sets
                // replace to true. Button 1 only sets norms.
                replace = choice == 0;
            }

            NormsLoaded result = await normsImport.ApplyAsync(file, replace);

            // The updated count is always shown; added, unchanged and fixed-price counts appear
            // only when above zero.
            string report = $"Нормы поставлены: {result.Updated}";
            if (result.Added > 0) report += $", добавлено работ: {result.Added}";
            if (result.Unchanged > 0) report += $", уже были такими же: {result.Unchanged}";
            report += ".";
            if (result.FixedPrice > 0)
                report += $"\n\nС фиксированной ценой — не тронуты: {result.FixedPrice}. Нужна норма — снимите в карточке работы «Фиксированная цена».";
            // At most three failures are listed. With five failures the report shows the first
            // three followed by "; …".
            if (result.Failed.Count > 0)
                report += $"\n\nНе сохранились: {result.Failed.Count} ({string.Join("; ", result.Failed.Take(3))}{(result.Failed.Count > 3 ? "; …" : "")}).";

            // «Были с ошибками» только если действительно есть что показать, иначе диалог без причины.
            if (result.Failed.Count > 0) Dialogs.Warning(report);
            else Dialogs.Info(report);
            // Reloading refreshes the list and the group panel with the new norms and prices.
            await LoadAsync();
        }
        catch (ServiceException exception)
        {
            // Only ServiceException is turned into an error dialog; other exceptions leave the
            // command.
            Dialogs.Error(exception.Message);
        }
    }

    /// <summary>
    /// Returns an empty string when no lines were skipped, so callers can append it to any message.
    /// It lists at most three skipped lines, like the failure list.
    /// </summary>
    static string Skipped(NormsFile file) => file.Skipped.Count == 0
        ? ""
        : $"\n\nНе прочитано строк: {file.Skipped.Count} ({string.Join("; ", file.Skipped.Take(3))}{(file.Skipped.Count > 3 ? "; …" : "")}).";

    /// <summary>
    /// A group change only re-filters the loaded items; nothing is read from the database.
    /// </summary>
    partial void OnSelectedGroupChanged(WorkGroupFilter value) => ApplyFilter();

    /// <summary>Считаются ли работы по нормо-часам.</summary>
    public bool ByHours => Pricing.ByHours;

    /// <summary>Чью цену нормо-часа получат работы выбранной группы: свою у группы или общую.</summary>
    public string GroupRateText
    {
        get
        {
            // When works are priced directly there is no hour rate to show, so the text is empty.
            if (!ByHours) return "";
            WorkGroup? group = SelectedGroup?.Group;
            // Both All and NoGroup have no Group, so both show the common rate.
            if (group is null)
                return $"Общая стоимость нормо-часа — {Money.FormatRub(Pricing.HourRate)} (Настройки → «Цены и оплата»).";
            return group.HourRate is { } rate
                ? $"Стоимость нормо-часа группы — {Money.FormatRub(rate)}."
                : $"Стоимость нормо-часа группы — общая, {Money.FormatRub(Pricing.HourRate)}.";
        }
    }

    /// <summary>Своя стоимость нормо-часа у выбранной группы.</summary>
    [RelayCommand]
    private async Task EditGroupRate()
    {
        WorkGroup? group = SelectedGroup?.Group;
        if (group is null) { Dialogs.Warning("Выберите группу в списке слева."); return; }

        // The editor gets the common rate, the group's own rate as input text (or null when it has
        // none) and a save callback bound to this group's Id.
        GroupHourRateEditorViewModel editor = new(group, Pricing.HourRate,
            group.HourRate is { } own ? Money.ToInput(own) : null,
            rate => normHours.SetGroupRateAsync(group.Id, rate));
        // The list is reloaded only when the dialog was confirmed.
        if (EditDialog.Open(editor)) await LoadAsync();
    }

    /// <summary>Исполнители выбранной группы или подсказка, что их нет.</summary>
    public string GroupExecutorsText => SelectedGroup?.Group is { } group && group.DefaultExecutors is { Count: > 0 }
        ? "Исполнители группы: " + string.Join(", ", group.DefaultExecutors.Select(e => e.Title))
        : SelectedGroup?.Group is null
            ? "Выберите группу слева, чтобы назначить исполнителей сразу всем её работам."
            : "Исполнители группы не заданы.";

    /// <summary>Исполнители выбранной группы — их получают работы группы.</summary>
    [RelayCommand]
    private async Task EditGroupExecutors()
    {
        WorkGroup? group = SelectedGroup?.Group;
        if (group is null) { Dialogs.Warning("Выберите группу в списке слева."); return; }

        string title = $"группа «{group.Name}»";
        // Only active employees can be chosen as executors.
        List<Employee> choices = (await employees.GetAllAsync())
            .Where(e => e.IsActive).ToList();
        ExecutorsEditorViewModel editor = new(title, choices,
            group.DefaultExecutors.Select(e => new ExecutorData(e.EmployeeId, e.SharePercent, null)).ToList(), 0, 0);
        if (!EditDialog.Open(editor)) return;

        // Если у работ группы уже есть свои исполнители — спросить, заменить ли их.
        bool replaceOwn = false;
        // The question is asked only when some works have their own executors and the new list is
        // not empty. Clearing the group executors saves without asking.
        int ownExecutors = await works.WorksWithOwnExecutorsAsync(group.Id);
        if (ownExecutors > 0 && editor.Result.Count > 0)
        {
            int variant = Dialogs.Choose(
                $"У {ownExecutors} {Plural(ownExecutors, "работы", "работ", "работ")} группы «{group.Name}» уже указаны свои исполнители — для них важнее свои.\n\n" +
                $"Поставить исполнителей группы всем работам группы?",
                "Всем работам группы", "Оставить им свои", "Отмена");
            // Index 0 overwrites the works' own executors; index 1 keeps them; 2 or a closed
            // dialog cancels without saving.
            if (variant < 0 || variant == 2) return;
            replaceOwn = variant == 0;
        }

        await works.SaveGroupExecutorsAsync(group.Id, editor.Result, replaceOwn);
        await LoadAsync();
    }

    /// <summary>
    /// Picks the noun form for Russian counts: 1 and 21 take one; 2–4, 22 and 103 take few; 11–14,
    /// 5 and 112 take many.
    /// </summary>
    static string Plural(int n, string one, string few, string many)
    {
        int m = n % 10, t = n % 100;
        return m == 1 && t != 11 ? one : m is >= 2 and <= 4 && t is < 12 or > 14 ? few : many;
    }

    protected override async Task<List<Work>> LoadItemsAsync()
    {
        // The panel entries are rebuilt as new objects, so the old selection is kept here and
        // matched again by Caption and AllWorks. If the selected group was renamed or removed, the
        // selection falls back to All.
        WorkGroupFilter keep = SelectedGroup;
        // Assigning Pricing also raises change notices for ByHours and GroupRateText.
        Pricing = await normHours.GetAsync();
        List<WorkGroup> all = await works.GroupsAsync();
        Groups = [All, .. all.Select(g => new WorkGroupFilter(g.Name, g, false)), NoGroup];
        // Comparing AllWorks keeps a real group that shares the all-works caption from being taken
        // for the All entry.
        SelectedGroup = Groups.FirstOrDefault(g => g.Caption == keep?.Caption && g.AllWorks == keep!.AllWorks) ?? All;
        return await works.ListAsync();
    }

    protected override bool Filter(Work w)
    {
        WorkGroupFilter group = SelectedGroup;
        // A null selection or the All entry lets every work through.
        if (group is null || group.AllWorks) return true;
        return group.Group is { } g
            ? w.WorkGroupId == g.Id
            : w.WorkGroupId is null;
    }

    /// <summary>
    /// The search text is checked against the work's name, its note and its group name.
    /// </summary>
    protected override bool Matches(Work w, string s)
        => Has(w.Name, s) || Has(w.Note, s) || Has(w.WorkGroup?.Name, s);

    /// <summary>
    /// For an existing work the editor gets a fresh copy from GetAsync, not the list item. It also
    /// gets the selected group's name, which is null for All and NoGroup.
    /// </summary>
    protected override async Task<EditorViewModel> CreateEditorAsync(Work? item)
    {
        List<WorkGroup> allGroups = await works.GroupsAsync();
        Work? work = item is null ? null : await works.GetAsync(item.Id);
        string? groupName = SelectedGroup?.Group?.Name;
        List<Employee> active = (await employees.GetAllAsync()).Where(e => e.IsActive).ToList();
        // The pricing settings are read again so the editor uses the stored values.
        NormHoursSettings settings = await normHours.GetAsync();
        return new WorkEditorViewModel(works, allGroups, work, groupName, active, settings);
    }

    protected override Task DeleteItemAsync(Work item) => works.DeleteAsync(item.Id);

    protected override string DeleteQuestion(Work item)
        => $"Удалить работу «{item.Name}» из прайса? Её можно будет вернуть из корзины.\n\n" +
           $"Если работу просто больше не делаете, лучше снять галочку «В прайсе».";

    [RelayCommand]
    private async Task RenameGroup()
    {
        WorkGroup? group = SelectedGroup?.Group;
        if (group is null) { Dialogs.Warning("Выберите группу в списке слева."); return; }

        // Saving passes the group's Id, the new name and null to the reference service.
        NameEditorViewModel editor = new("Группа работ", "Название группы", group.Name,
            e => groups.SaveAsync(group.Id, e.Name, null));
        if (EditDialog.Open(editor)) await LoadAsync();
    }

    [RelayCommand]
    private async Task DeleteGroup()
    {
        WorkGroup? group = SelectedGroup?.Group;
        if (group is null) { Dialogs.Warning("Выберите группу в списке слева."); return; }
        if (!Dialogs.Confirm($"Удалить группу «{group.Name}»?", false)) return;

        await works.DeleteGroupAsync(group.Id);
        // Switching to All before LoadAsync makes the reload keep All instead of searching for the
        // deleted group.
        SelectedGroup = All;
        await LoadAsync();
    }
}

/// <summary>
/// Lists cash accounts and edits them through NameEditorViewModel with a type list and an active
/// flag.
/// </summary>
public class CashAccountsViewModel : ListViewModel<CashAccount>
{
    readonly NamedReferenceService<CashAccount> accounts;
    /// <summary>
    /// Holds every CashAccountType value in declaration order. It fills the type list and maps a
    /// chosen caption back to its value.
    /// </summary>
    static readonly IReadOnlyList<CashAccountType> Types = System.Enum.GetValues<CashAccountType>();

    public CashAccountsViewModel(NamedReferenceService<CashAccount> accounts) => this.accounts = accounts;

    /// <summary>
    /// Sorted by the numeric value of Type, then by name using the current culture and ignoring
    /// case.
    /// </summary>
    protected override async Task<List<CashAccount>> LoadItemsAsync()
        => (await accounts.ListAsync()).OrderBy(a => a.Type).ThenBy(a => a.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();

    protected override Task<EditorViewModel> CreateEditorAsync(CashAccount? item) => Task.FromResult<EditorViewModel>(new NameEditorViewModel(
        item is null ? "Новая касса" : item.Name, "Название", item?.Name, e => accounts.SaveAsync(item?.Id ?? 0, e.Name, a =>
        {
            // The chosen caption is mapped back to its enum value by comparing captions. If none
            // matches, FirstOrDefault gives the enum's default value.
            a.Type = Types.FirstOrDefault(t => AuditFormatter.EnumCaption(t) == e.Choice);
            a.IsActive = e.Flag;
        }))
    {
        ChoiceCaption = "Вид",
        Choices = [.. Types.Select(t => AuditFormatter.EnumCaption(t))],
        Choice = AuditFormatter.EnumCaption(item?.Type ?? CashAccountType.Cash),
        FlagCaption = "Используется (принимать оплаты, показывать остаток)",
        Flag = item?.IsActive ?? true,
    });

    /// <summary>
    /// This always throws, so the base list shows the message instead of deleting. Deactivating the
    /// account is the only way to retire it.
    /// </summary>
    protected override Task DeleteItemAsync(CashAccount item)
        => throw new ServiceException("Кассу не удаляют — по ней есть история денег. Если она больше не нужна, снимите галочку «Используется».");

    protected override string DeleteQuestion(CashAccount item) => $"Удалить кассу «{item.Name}»?";
}
