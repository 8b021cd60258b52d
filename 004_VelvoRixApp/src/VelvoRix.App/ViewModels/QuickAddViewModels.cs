using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.App.ViewModels;

/// <summary>Добавление из наряда: пункт «+ добавить…», выбранный в списке автомобилей или
/// поставщиков, открывает карточку. Пункт-пустышка (Id = -1) ставится в конец списка.</summary>
public static class QuickAdd
{
    /// <summary>
    /// Shared instances with Id -1 let the selection handler tell the dummy item apart from real
    /// rows.
    /// </summary>
    public static readonly Car NewCar = new() { Id = -1, Make = "+ Добавить автомобиль…" };
    public static readonly Supplier NewSupplier = new() { Id = -1, Name = "+ Добавить поставщика…" };

    public static List<Car> WithNewCar(IEnumerable<Car> cars)
    {
        // The caller's sequence is copied, so appending the dummy never changes it.
        var list = new List<Car>(cars);
        list.Add(NewCar);
        return list;
    }

    public static List<Supplier> WithNewSupplier(IEnumerable<Supplier> suppliers)
    {
        var list = new List<Supplier>(suppliers);
        list.Add(NewSupplier);
        return list;
    }

    /// <summary>Карточка «Новый автомобиль» — возвращает добавленный, если сохранили.</summary>
    public static async Task<Car?> AddCarAsync(OrderServices s, Client client)
    {
        await Task.Yield(); // из контекстного меню выбора: закрыть его до открытия окна
        var before = (await s.Clients.GetCarsAsync(client.Id)).Select(c => c.Id).ToHashSet();
        if (!Views.EditDialog.Open(await CarEditorViewModel.CreateAsync(s.Cars, s.Catalog, client, null))) return null;
        // The added car is found by comparing ids before and after the dialog, so null comes back
        // if no new id appears. If several appear, only the first is returned.
        return (await s.Clients.GetCarsAsync(client.Id)).FirstOrDefault(c => !before.Contains(c.Id));
    }

    /// <summary>Карточка поставщика — возвращает добавленного, если сохранили.</summary>
    public static async Task<Supplier?> AddSupplierAsync(SupplierService suppliers)
    {
        await Task.Yield(); // см. AddCarAsync
        var editor = new SupplierEditorViewModel(suppliers, null, null, null);
        return Views.EditDialog.Open(editor) ? editor.Saved : null;
    }
}
