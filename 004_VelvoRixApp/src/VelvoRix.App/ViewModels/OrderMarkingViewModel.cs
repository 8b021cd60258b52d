/*
 * Attaches Chestny Znak piece codes to lines of an editable work order as they are scanned.
 * ForAsync offers the feature only when the register reports marking support, and wires in a
 * lookup that finds which other order already holds a code. Scan parses the code, rejects
 * duplicates in this order and in other orders, then puts it on a line with the same GTIN,
 * enlarges such a line by one piece, adds a product found by GTIN in the catalog, or falls back to
 * a line without GTIN. ClearSelected resets the selected line's codes.
 */
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace VelvoRix.App.ViewModels;

/// Маркировка штуками в наряде: сканы DataMatrix «Честного знака» раскладываются
/// по строкам наряда по GTIN.
public sealed partial class OrderMarkingViewModel : ObservableObject
{
    private readonly WorkOrderEditorViewModel _order;
    private readonly ProductService _products;
    /// <summary>
    /// Given this order's id and a raw code, returns the number of another order already holding
    /// the code, or null when none does.
    /// </summary>
    private readonly Func<int, string, Task<int?>> _orderOfCode;

    public OrderMarkingViewModel(WorkOrderEditorViewModel order, ProductService products,
        Func<int, string, Task<int?>> elsewhere)
    {
        _order = order;
        _products = products;
        _orderOfCode = elsewhere;
    }

    [ObservableProperty] private string scanText;
    [ObservableProperty] private string status;
    [ObservableProperty] private bool isError;

    /// Маркировка в наряде — только если касса работает с маркировкой.
    public static async Task<OrderMarkingViewModel> ForAsync(WorkOrderEditorViewModel order, OrderServices s)
    {
        if (Application.Current is not App) return null;
        var kkt = App.Services.GetRequiredService<KktService>();
        return await kkt.MarkingAsync()
            ? new OrderMarkingViewModel(order, s.Products, s.Orders.OrderOfCodeAsync)
            : null;
    }

    /// Скан с DataMatrix штуки. Код идёт в строку наряда с тем же GTIN; такой строки
    /// нет — товар ищется в номенклатуре по GTIN и добавляется в наряд.
    [RelayCommand]
    private async Task Scan()
    {
        var raw = ScanText;
        ScanText = "";
        // A read-only order still clears the scan text but ignores the scan silently.
        if (!_order.IsEditable)
            return;

        var code = MarkingCodes.Parse(raw);
        if (code == null)
        {
            Fail("Это не код «Честного знака» штуки — отсканируйте DataMatrix на самом товаре, а не штрихкод коробки.");
            return;
        }
        var key = MarkingCodes.Key(code);
        // Only marked rows take part, both in the duplicate check and in choosing a line.
        var rows = _order.Parts.Where(r => r.IsMarked).ToList();
        if (rows.Any(r => r.Codes.Any(c => MarkingCodes.Parse(c) is { } other && MarkingCodes.Key(other) == key)))
        {
            Fail("Эта штука уже отсканирована в этом наряде.");
            return;
        }

        try
        {
            // Checked before any placement, so a piece already held by another order is refused
            // here.
            if (await _orderOfCode(_order.OrderId, code.Raw) is { } sharedOrder)
            {
                Fail($"Эта штука уже в наряде № {sharedOrder} — возьмите другую.");
                return;
            }

            // Строка этого GTIN, где ещё есть место; нет — первая строка этого GTIN,
            // и штук в ней станет на одну больше.
            var part = rows.FirstOrDefault(r => r.Gtin == code.Gtin && !r.IsFull);
            // Set when every row of this GTIN is full: with two such rows, both full, the first
            // takes the code, and grow goes to AddCode and into the status as one more piece.
            var grow = false;
            if (part == null)
            {
                var sameGtin = rows.FirstOrDefault(r => r.Gtin == code.Gtin);
                if (sameGtin != null) { part = sameGtin; grow = true; }
            }
            if (part == null)
            {
                // The catalog is searched only when no marked row carries this GTIN.
                var found = await _products.ByGtinAsync(code.Gtin);
                // An ambiguous GTIN is not resolved by guessing; the user adds the right product
                // by search and scans again.
                if (found.Count > 1)
                {
                    Fail($"GTIN {code.Gtin} — у нескольких товаров ({string.Join(", ", found.Select(f => $"«{f.Product.Name}»"))}). " +
                         "Добавьте нужный поиском и отсканируйте код снова.");
                    return;
                }
                if (found.Count == 1)
                {
                    // A single match becomes a new line holding this code, and Scan ends here
                    // without changing SelectedPart.
                    var added = _order.AddScannedPart(found[0], code.Raw);
                    Done($"«{added.Product.Name}» добавлен в наряд: кодов {added.CodesText}.");
                    return;
                }
                // With nothing in the catalog, the first row without GTIN that still has room
                // takes the code.
                part = rows.FirstOrDefault(r => r.Gtin == null && !r.IsFull);
                if (part == null)
                {
                    Fail($"Товара с GTIN {code.Gtin} нет в номенклатуре. Найдите товар поиском и добавьте в наряд " +
                         "(в его карточке — «Маркировка «Честный знак»»), потом отсканируйте код снова — GTIN запомнится.");
                    return;
                }
            }

            part.AddCode(code.Raw, grow);
            // Selecting the row shows the user which line got the code.
            _order.SelectedPart = part;
            Done($"«{part.Product.Name}»: кодов {part.CodesText}." + (grow ? " Штук стало на одну больше." : ""));
        }
        catch (ServiceException e)
        {
            // Errors from the lookups, AddScannedPart or AddCode end the scan and show the
            // service's message as an error.
            Fail(e.Message);
        }
    }

    /// Сбросить отсканированные коды в выбранной строке — штуки сканируются заново.
    [RelayCommand]
    private void ClearSelected()
    {
        if (!_order.IsEditable) return;
        var part = _order.SelectedPart;
        // Only a selected marked line can be reset; a plain line or no selection is reported as an
        // error.
        if (part == null || !part.IsMarked)
        {
            Fail("Выберите в списке строку маркированного товара.");
            return;
        }
        part.ClearCodes();
        Done($"«{part.Product.Name}»: коды сброшены — отсканируйте штуки заново.");
    }

    private void Done(string text)
    {
        // Done clears the IsError flag that Fail sets; both replace the status text.
        IsError = false;
        Status = text;
    }

    private void Fail(string text)
    {
        IsError = true;
        Status = text;
    }
}
