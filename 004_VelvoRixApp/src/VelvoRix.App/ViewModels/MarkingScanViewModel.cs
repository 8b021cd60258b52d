/*
 * Collects Chestny Znak DataMatrix codes for the piece-marked lines of a work order in a dialog.
 * ForAsync builds one MarkedPartView per piece-marked line, preloads the codes already kept on the
 * order and, if any exist, starts CheckKeptAsync in the background without awaiting it. Scan
 * parses each new code, rejects duplicates, picks a line by GTIN and asks the cash register to
 * check the code. Codes() hands back the result and sets a flag that stops the background check.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Kkt;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace VelvoRix.App.ViewModels;

public sealed partial class MarkingScanViewModel : ObservableObject
{
    private readonly KktService _kkt;
    /// <summary>
    /// Set by Codes(); CheckKeptAsync reads it before each code and stops once the dialog's result
    /// has been taken.
    /// </summary>
    private bool _taken;

    public MarkingScanViewModel(KktService kkt, IReadOnlyList<MarkedPartView> parts)
    {
        _kkt = kkt;
        Parts = parts;
    }

    public IReadOnlyList<MarkedPartView> Parts { get; }

    [ObservableProperty] private string scanText;
    [ObservableProperty] private string status;
    [ObservableProperty] private bool isError;

    /// Окно — только если в наряде есть товары учёта штук и касса работает с маркировкой,
    /// иначе открывать нечего.
    public static async Task<MarkingScanViewModel> ForAsync(WorkOrder order)
    {
        // Without the running App there is no service container to resolve the register from, so
        // no dialog is offered.
        if (Application.Current is not App) return null;
        var kkt = App.Services.GetRequiredService<KktService>();
        if (!await kkt.MarkingAsync())
            return null;

        var parts = order.Parts
            .Where(p => p.Product?.Marking == MarkingKind.Piece)
            .Select(p =>
            {
                // Quantity divided by 1000 with truncation gives the piece count: 3000 gives 3
                // pieces, 2500 gives 2.
                var view = new MarkedPartView(p.Id, p.Product.Name,
                    (int)(p.Quantity / 1000L), p.Product.Gtin);
                // Kept codes beyond the piece count are dropped, so a line never starts with more
                // codes than pieces.
                foreach (var code in VelvoRix.Services.Kkt.PartCodes.Of(p).Take(view.Pieces))
                    view.Add(code);
                // A product without its own GTIN takes one from its kept codes, so Scan can match
                // the line by GTIN.
                view.Gtin ??= VelvoRix.Services.Kkt.PartCodes.GtinOf(view.Codes);
                return view;
            })
            .ToList();
        if (parts.Count == 0) return null;

        var vm = new MarkingScanViewModel(kkt, parts);
        // The check is fire-and-forget: the view model is returned at once, and Status changes as
        // the check runs.
        if (parts.Any(p => p.Codes.Count > 0))
            _ = vm.CheckKeptAsync();
        return vm;
    }

    /// Коды, сохранённые в наряде, проверяем сразу через кассу. Касса не ответила —
    /// не мешаем, проверит чек; непригодный код снимается из строки — продавать такое нельзя.
    private async Task CheckKeptAsync()
    {
        Status = "Касса проверяет коды, отсканированные в наряде…";

        var parts = Parts;
        var removed = new List<string>();
        try
        {
            // Each line's codes are copied with ToList before iterating, because an unusable code
            // is removed from the line inside the loop.
            foreach (var part in parts)
                foreach (var code in part.Codes.ToList())
                {
                    if (_taken) return;
                    // A non-null reason means the register rejected the code; null means it may be
                    // sold.
                    var reason = await _kkt.CheckCodeAsync(code, part.Name);
                    if (reason != null)
                    {
                        part.Remove(code);
                        removed.Add($"«{part.Name}»: {reason}");
                    }
                }
        }
        catch (ServiceException e)
        {
            // The first register error ends the whole check: codes not yet checked stay on their
            // lines, and removals already made stand.
            Status = $"Касса не проверила коды из наряда сейчас ({e.Message}) — проверит при пробитии чека.";
            return;
        }

        if (removed.Count == 0)
        {
            Status = "Коды из наряда проверены кассой: " +
                     string.Join(", ", parts.Select(p => $"«{p.Name}» — {p.CountText}")) + ".";
            return;
        }

        // Goes through Fail rather than a plain status, so IsError marks the removed codes as a
        // problem for the user.
        Fail(string.Join("; ", removed) +
             ". Эти штуки продавать нельзя — отсканируйте другие.");
    }

    [RelayCommand]
    private async Task Scan()
    {
        var raw = ScanText;
        // The box is cleared before any check, so the next scan starts empty even when this one
        // fails.
        ScanText = "";

        var code = MarkingCodes.Parse(raw);
        if (code == null)
        {
            Fail("Это не код «Честного знака» штуки — отсканируйте DataMatrix на самом товаре, а не штрихкод коробки.");
            return;
        }
        var key = MarkingCodes.Key(code);
        // Duplicates are found by comparing keys of parsed codes, not raw strings; stored codes
        // that fail to parse are skipped.
        if (Parts.Any(p => p.Codes.Any(c => MarkingCodes.Parse(c) is { } other &&
                                            MarkingCodes.Key(other) == key)))
        {
            Fail("Эта штука уже отсканирована.");
            return;
        }

        // GTIN код несёт свой: строку выбираем по нему, а строка без GTIN берёт
        // первый подошедший код.
        var part = Parts.FirstOrDefault(p => p.Gtin == code.Gtin && !p.IsFull)
                   ?? Parts.FirstOrDefault(p => p.Gtin == null && !p.IsFull);
        if (part == null)
        {
            // If some line has this GTIN, every such line is already full; otherwise the code
            // belongs to no line of the order.
            Fail(Parts.Any(p => p.Gtin == code.Gtin)
                ? "Все штуки этого товара уже отсканированы."
                : $"Это код не от товаров наряда (GTIN {code.Gtin}).");
            return;
        }

        var note = "";
        try
        {
            // A rejected code is left out of the line; a register error instead keeps the code and
            // only appends a note.
            if (await _kkt.CheckCodeAsync(code.Raw, part.Name) is { } reason)
            {
                Fail($"«{part.Name}»: {reason}. Эту штуку продавать нельзя — возьмите другую.");
                return;
            }
        }
        catch (ServiceException e)
        {
            note = $" Касса не проверила код сейчас ({e.Message}) — проверит при пробитии чека.";
        }

        // A line that had no GTIN adopts this code's, so later scans match it by GTIN and codes of
        // another GTIN no longer land there.
        part.Gtin ??= code.Gtin;
        part.Add(code.Raw);
        IsError = false;
        Status = $"«{part.Name}»: отсканировано {part.CountText}.{note}";
    }

    private void Fail(string text)
    {
        IsError = true;
        Status = text;
    }

    /// Просканированное к закрытию окна; после этого фоновая проверка кодов останавливается.
    public Dictionary<int, IReadOnlyList<string>> Codes()
    {
        // Stops CheckKeptAsync before its next code; nothing here clears the flag again.
        _taken = true;
        // Lines with no codes are left out; each list is a copy, keyed by the part id.
        return Parts.Where(p => p.Codes.Count > 0)
                    .ToDictionary(p => p.PartId, p => (IReadOnlyList<string>)p.Codes.ToList());
    }
}
