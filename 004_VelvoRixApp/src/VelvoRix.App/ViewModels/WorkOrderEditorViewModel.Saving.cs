/*
 * Saves the work order form. It checks the client and mileage, packs the form fields into
 * WorkOrderData and passes them to the orders service. If that save raises a version conflict for
 * an existing order that was not deleted and has an opened snapshot, MergeAndSaveAsync loads the
 * stored copy and merges _opened, the local data and that copy, asking the user about disputed
 * fields. After a successful save the returned id and version are kept and the order is reloaded.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    private async System.Threading.Tasks.Task SaveCoreAsync()
    {
        // When _unread is set, the call only reloads the order by _id and saves nothing.
        if (_unread)
        {
            await LoadAsync(_id);
            return;
        }
        if (Client is null) throw new ServiceException("Выберите клиента.");
        // Своя сумма скидки имеет смысл только в валюте; введённый процент тогда не используется.
        int? mileage = null;
        if (!string.IsNullOrWhiteSpace(MileageText))
        {
            // Only ASCII digits are kept, so "120 000 км" gives 120000. Text with no digits, or
            // too many digits for an int, fails the parse and raises the error.
            if (!int.TryParse(new string(MileageText.Where(char.IsAsciiDigit).ToArray()), out var km))
                throw new ServiceException("Пробег — число километров.");
            mileage = km;
        }
        var data = new WorkOrderData(_id, Date ?? _s.Clock.Now, Client.Id, SelectedCar is { Id: > 0 } car ? car.Id : null,
            mileage, Complaint, Recommendations,
            WorksDiscountInRubles ? 0 : Percent.ParseOptional(WorksDiscountText, "Скидка на работы") ?? 0,
            PartsDiscountInRubles ? 0 : Percent.ParseOptional(PartsDiscountText, "Скидка на запчасти") ?? 0, Comment,
            Works.Select(w => w.ToData()).ToList(), Parts.Select(p => p.ToData()).ToList())
        {
            // In ruble mode the percent sent above is 0, and the same text is parsed here as a
            // money amount instead.
            WorksDiscountAmount = WorksDiscountInRubles ? Money.ParseOptional(WorksDiscountText, "Скидка на работы") : null,
            PartsDiscountAmount = PartsDiscountInRubles ? Money.ParseOptional(PartsDiscountText, "Скидка на запчасти") : null,
            Intake = new IntakeData(DueDate, Completeness, Damages, ClientParts),
            Version = _id == 0 ? null : _version
        };
        WorkOrder wo;
        try
        {
            wo = await _s.Orders.SaveAsync(data);
        }
        catch (ConflictException ex) when (!ex.Deleted && _id != 0 && _opened is not null)
        {
            // Наряд поменяли с двух сторон — версии склеиваются.
            wo = await MergeAndSaveAsync(data);
        }
        // The new id and version come from the stored order, so the next save of a new order
        // becomes an update with a version.
        _id = wo.Id;
        _version = wo.Version;
        _unread = true;
        await LoadAsync(wo.Id);
        await MarkTakenAsync();
    }

    /// <summary>
    /// Наряд тем временем сохранили на другом компьютере: поля сводятся по открытому,
    /// о спорном спрашиваем, взятое оттуда показываем.
    /// </summary>
    private async System.Threading.Tasks.Task<WorkOrder> MergeAndSaveAsync(WorkOrderData mine)
    {
        var theirs = OpenedOf(await _s.Orders.GetAsync(_id));
        var names = MergeNames.Plain with
        {
            Product = id => Parts.FirstOrDefault(p => p.Product.Id == id)?.Product.Name ?? $"товар № {id}",
            Employee = id => _employeeNames.GetValueOrDefault(id, $"сотрудник № {id}"),
        };
        // The callback returns true when the user picks «Здесь» (button 0), keeping the local
        // value for that question.
        var merged = OrderMerge.Merge(_opened!, mine, theirs, q => Dialogs.Choose(
            $"Наряд изменили и на другом компьютере. {q.What}:\n\nздесь — {q.Mine}\nтам — {q.Theirs}\n\nЧто оставить?",
            "Здесь", "Там") == 0, names);
        var saved = await _s.Orders.SaveAsync(merged.Order);
        if (merged.TakenFromThere.Count > 0)
            Dialogs.Info("С другого компьютера взято:\n\n• " + string.Join("\n• ", merged.TakenFromThere));
        return saved;
    }
}
