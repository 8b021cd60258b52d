/*
 * Lists employees and searches them by full name, phone or position name; deleting moves the
 * person to the recycle bin. Each time an editor opens, the position list is fetched again and
 * passed to EmployeeEditorViewModel together with the employee. These overrides supply the data
 * and rules for the list behaviour that ListViewModel shares.
 */
namespace VelvoRix.App.ViewModels;

using VelvoRix.Data.Entities;
using VelvoRix.Services;

/// <summary>Список сотрудников с поиском по имени, телефону и должности.</summary>
public class EmployeesViewModel : ListViewModel<Employee>
{
    private readonly EmployeeService _employees;
    private readonly PositionService _positions;

    public EmployeesViewModel(EmployeeService employees, PositionService positions)
    {
        _employees = employees;
        _positions = positions;
    }

    protected override Task<List<Employee>> LoadItemsAsync() => _employees.GetAllAsync();

    /// <summary>
    /// The null-conditional keeps an employee without a position from throwing and hands Has a null
    /// position name.
    /// </summary>
    protected override bool Matches(Employee e, string s) =>
        Has(e.FullName, s) || Has(e.Phone, s) || Has(e.Position?.Name, s);

    protected override async Task<EditorViewModel> CreateEditorAsync(Employee item) =>
        new EmployeeEditorViewModel(_employees, await _positions.ListAsync(), item);

    protected override Task DeleteItemAsync(Employee item) => _employees.DeleteAsync(item.Id);
    protected override string DeleteQuestion(Employee item) =>
        $"Удалить сотрудника «{item.FullName}»? Его можно будет вернуть из корзины.\n\n"
        + "Если человек просто уволился, лучше снять галочку «Работает» — история его работ сохранится в отчётах.";
}
