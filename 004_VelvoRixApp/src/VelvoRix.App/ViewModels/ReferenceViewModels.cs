/*
 * Back the reference-list screens for expense categories, suppliers, units, product groups and the
 * markup scale by plugging each entity's service into the shared ListViewModel hooks. Those hooks
 * load the list, build an editor for a new (null) or existing item, delete an item, and word the
 * delete prompt. The simple lists reuse NameEditorViewModel with a save callback that writes the
 * name plus, where needed, one boolean flag through an extra action. Suppliers and markup rules
 * get their own editors. The markup screen also keeps its own copy of the loaded rules so it can
 * show a live sample sale price for a typed purchase amount.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Справочник — Статьи расходов: простое имя, корзина.</summary>
public class ExpenseCategoriesViewModel : ListViewModel<ExpenseCategory>
{
    private readonly NamedReferenceService<ExpenseCategory> _categories;

    public ExpenseCategoriesViewModel(NamedReferenceService<ExpenseCategory> categories)
    {
        _categories = categories;
    }

    protected override Task<List<ExpenseCategory>> LoadItemsAsync()
    {
        return _categories.ListAsync();
    }

    protected override Task<EditorViewModel> CreateEditorAsync(ExpenseCategory? item)
    {
        // A new category gets a fixed title and a null initial name. The callback passes Id 0 when
        // there is no item, and the extra action copies the editor's Flag into IsActive. New
        // categories start with Flag true, so they are active unless the user unchecks it.
        return Task.FromResult<EditorViewModel>(new NameEditorViewModel(
            item is null ? "Новая статья расходов" : item.Name,
            "Название",
            item?.Name,
            e =>
            {
                return _categories.SaveAsync(item?.Id ?? 0, e.Name, c => c.IsActive = e.Flag);
            })
        {
            FlagCaption = "Используется (предлагать в расходах)",
            Flag = item?.IsActive ?? true,
        });
    }

    protected override Task DeleteItemAsync(ExpenseCategory item)
    {
        return _categories.DeleteAsync(item.Id);
    }

    protected override string DeleteQuestion(ExpenseCategory item)
    {
        return $"Удалить статью «{item.Name}»? Её можно будет вернуть из корзины. Старые расходы по ней останутся.";
    }
}

/// <summary>Справочник — Поставщики.</summary>
public class SuppliersViewModel : ListViewModel<Supplier>
{
    private readonly SupplierService _suppliers;
    private readonly SupplierApiService _api;
    private readonly SupplierOrderingService _ordering;

    public SuppliersViewModel(SupplierService suppliers, SupplierApiService api, SupplierOrderingService ordering)
    {
        _suppliers = suppliers;
        _api = api;
        _ordering = ordering;
    }

    protected override Task<List<Supplier>> LoadItemsAsync()
    {
        return _suppliers.ListAsync();
    }

    protected override bool Matches(Supplier x, string s)
    {
        // A supplier passes the filter when Has finds the search text in any of five fields: Name,
        // Inn, Phone, ContactPerson or Email. A phone number or Inn typed into the search
        // therefore finds the row too.
        return Has(x.Name, s) || Has(x.Inn, s) || Has(x.Phone, s) || Has(x.ContactPerson, s) || Has(x.Email, s);
    }

    protected override Task<EditorViewModel> CreateEditorAsync(Supplier? item)
    {
        // Each call builds a fresh editor from the item, which is null for a new supplier. The API
        // and ordering services are injected here only to be handed on to that editor.
        return Task.FromResult<EditorViewModel>(new SupplierEditorViewModel(_suppliers, item, _api, _ordering));
    }

    protected override Task DeleteItemAsync(Supplier item)
    {
        return _suppliers.DeleteAsync(item.Id);
    }

    protected override string DeleteQuestion(Supplier item)
    {
        return $"Удалить поставщика «{item.Name}»? Его можно будет вернуть из корзины.";
    }
}

/// <summary>Справочник — Единицы измерения: признак дробного количества.</summary>
public class UnitsViewModel : ListViewModel<Unit>
{
    private readonly NamedReferenceService<Unit> _units;

    public UnitsViewModel(NamedReferenceService<Unit> units)
    {
        _units = units;
    }

    protected override Task<List<Unit>> LoadItemsAsync()
    {
        return _units.ListAsync();
    }

    protected override Task<EditorViewModel> CreateEditorAsync(Unit? item)
    {
        // New units default to Flag false, so a unit counts whole numbers unless it is marked
        // fractional. The extra action writes Flag into IsFractional.
        return Task.FromResult<EditorViewModel>(new NameEditorViewModel(
            item is null ? "Новая единица" : item.Name,
            "Обозначение (шт, л, компл…)",
            item?.Name,
            e =>
            {
                return _units.SaveAsync(item?.Id ?? 0, e.Name, u => u.IsFractional = e.Flag);
            })
        {
            FlagCaption = "Дробное количество (например, 4,5 л)",
            Flag = item?.IsFractional ?? false,
        });
    }

    protected override Task DeleteItemAsync(Unit item)
    {
        return _units.DeleteAsync(item.Id);
    }

    protected override string DeleteQuestion(Unit item)
    {
        return $"Удалить единицу «{item.Name}»?";
    }
}

/// <summary>Справочник — Группы товаров.</summary>
public class ProductGroupsViewModel : ListViewModel<ProductGroup>
{
    private readonly NamedReferenceService<ProductGroup> _groups;

    public ProductGroupsViewModel(NamedReferenceService<ProductGroup> groups)
    {
        _groups = groups;
    }

    protected override Task<List<ProductGroup>> LoadItemsAsync()
    {
        return _groups.ListAsync();
    }

    protected override Task<EditorViewModel> CreateEditorAsync(ProductGroup? item)
    {
        // Groups have no flag, so null is passed as the extra action and only the name is saved.
        return Task.FromResult<EditorViewModel>(new NameEditorViewModel(
            item is null ? "Новая группа товаров" : item.Name,
            "Название группы",
            item?.Name,
            e => _groups.SaveAsync(item?.Id ?? 0, e.Name, null)));
    }

    protected override Task DeleteItemAsync(ProductGroup item)
    {
        return _groups.DeleteAsync(item.Id);
    }

    protected override string DeleteQuestion(ProductGroup item)
    {
        return $"Удалить группу товаров «{item.Name}»?";
    }
}

/// <summary>Справочник — Шкала наценок: список + живой образец расчёта.</summary>
public partial class MarkupViewModel : ListViewModel<MarkupRule>
{
    private readonly MarkupService _markup;
    /// <summary>
    /// Holds the rules from the last load. SamplePriceText and IsEmpty read this list, so both
    /// reflect the old scale until LoadItemsAsync replaces it.
    /// </summary>
    private List<MarkupRule> _rules = new();
    /// <summary>
    /// Editing the purchase field also raises a change for SamplePriceText, so the sample
    /// recomputes as the user types. The field starts at 1000.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SamplePriceText))]
    private string _samplePurchase = "1000";

    public MarkupViewModel(MarkupService markup)
    {
        _markup = markup;
    }

    /// <summary>Живой пример «цена закупки → цена продажи» — строка без входа в редактор.</summary>
    public string SamplePriceText
    {
        get
        {
            // Text that Money.TryParse rejects shows a prompt instead of a price.
            if (!Money.TryParse(SamplePurchase, out var purchase))
                return "введите сумму";
            // With no rules the purchase amount itself is echoed with a note that no markup
            // applies. For example, the default 1000 is shown formatted, followed by that note.
            if (_rules.Count == 0)
                return $"{Money.FormatRubShort(purchase)} — шкала не задана, наценки нет";
            // Otherwise the static SalePrice applies the cached rules to the parsed amount.
            var sale = MarkupService.SalePrice(purchase, _rules);
            return Money.FormatRubShort(sale);
        }
    }

    /// <summary>Шкала пуста.</summary>
    public bool IsEmpty => _rules.Count == 0;

    protected override async Task<List<MarkupRule>> LoadItemsAsync()
    {
        _rules = await _markup.GetRulesAsync();
        // _rules is a plain field, so the two properties that depend on it are notified by hand
        // after each reload. Without this the sample and the empty state would keep showing the
        // previous scale.
        OnPropertyChanged(nameof(SamplePriceText));
        OnPropertyChanged(nameof(IsEmpty));
        return _rules;
    }

    protected override Task<EditorViewModel> CreateEditorAsync(MarkupRule? item)
    {
        return Task.FromResult<EditorViewModel>(new MarkupRuleEditorViewModel(_markup, item));
    }

    protected override Task DeleteItemAsync(MarkupRule item)
    {
        // Unlike the other lists here, rule deletion goes through Permit.RunAsync rather than
        // calling the service directly.
        return Permit.RunAsync(() => _markup.DeleteRuleAsync(item.Id));
    }

    protected override string DeleteQuestion(MarkupRule item)
    {
        // A rule has no name, so the prompt identifies it by its FromPrice, formatted with
        // Money.FormatRub.
        return $"Удалить строку «от {Money.FormatRub(item.FromPrice)}»?";
    }
}
