/*
 * Keeps an inventory count document on screen: it loads the document and its lines, turns each
 * line into an editable row, and offers save and post actions only while the document is unposted.
 * Each edit of a row's actual text marks the document dirty and schedules a quiet draft copy,
 * keyed by employee and document. The copy is restored after loading, and discarded on save, post
 * or close. Closing asks for confirmation only when there are unsaved counts on an unposted
 * document.
 */
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

/// <summary>Документ «Инвентаризация»: подсчёт фактических остатков и проведение сверки.</summary>
public partial class InventoryEditorViewModel : DocumentViewModel
{
    private readonly InventoryService _inventories;

    /// <summary>
    /// BringDraftBack needs _inventory and Rows, which LoadAsync fills, so the draft is restored
    /// only after loading.
    /// </summary>
    public static async Task<InventoryEditorViewModel> CreateAsync(InventoryService inventories, int id)
    {
        var editor = new InventoryEditorViewModel(inventories);
        await editor.LoadAsync(id);
        editor.BringDraftBack();
        return editor;
    }

    private InventoryEditorViewModel(InventoryService inventories)
    {
        _inventories = inventories;
    }

    private Inventory _inventory = null!;
    private readonly StockDraftStore _drafts = App.Services.GetRequiredService<StockDraftStore>();
    /// <summary>
    /// When the session has no employee id, drafts are never saved, restored or deleted.
    /// </summary>
    private readonly int? _employee = App.Services.GetRequiredService<VelvoRix.Services.UserSession>().EmployeeId;
    private readonly Debouncer _draftSave = new(TimeSpan.FromSeconds(1.5));
    private bool _loading, _closed, _dirty;

    private string DraftKey => StockDraftStore.InventoryKey(_inventory.Id);

    /// <summary>После загрузки документа поднимает черновик: снимок, созданный до проведения, может
    /// пережить процесс, когда само удаление не успело выполниться (жёсткое закрытие, сбой).</summary>
    private void BringDraftBack()
    {
        if (_employee is not { } employee || _drafts.Load<InventoryDraft>(employee, DraftKey) is not { } draft)
            return;
        // A posted document no longer takes counts, so a leftover draft is deleted rather than
        // applied.
        if (_inventory.IsPosted)
        {
            _drafts.Delete(employee, DraftKey);
            return;
        }

        // _loading stops MarkDirty from running while texts are restored; _dirty is then set by
        // hand so that closing still asks for confirmation.
        _loading = true;
        // Rows whose LineId is missing from the draft keep their loaded values, and draft entries
        // for lines that no longer exist are ignored.
        foreach (var row in Rows)
            if (draft.Actual.TryGetValue(row.LineId, out var actual))
                row.ActualText = actual;
        _loading = false;
        _dirty = true;
        Status = $"Черновик от {draft.SavedAt:dd.MM HH:mm} восстановлен: несохранённые подсчёты на месте — сохраните или проведите.";
    }

    /// <summary>Подсчёт — тоже труд работника, и инвентаризация сейчас самый долгий ввод в программе,
    /// переживающий закрытие экрана без предупреждения. Копия считается тихо, по паузе.</summary>
    private void MarkDirty()
    {
        if (_loading || _inventory.IsPosted)
            return;
        _dirty = true;
        _draftSave.Run(() =>
        {
            // Conditions are checked again when the pause ends, because the screen may have been
            // closed or saved in the meantime.
            if (!_closed && _dirty && _employee is { } employee)
                _drafts.TrySave(employee, DraftKey, new InventoryDraft
                {
                    InventoryId = _inventory.Id,
                    SavedAt = DateTime.Now,
                    Actual = Rows.ToDictionary(r => r.LineId, r => r.ActualText),
                });
            return Task.CompletedTask;
        });
    }

    /// <summary>Сохранил или провёл — подсчёт теперь в базе; копия отслужила. Ждущее по таймеру
    /// не должно воскресить её секунду спустя: тогда лишний подъём заберёт чужое как «своё».</summary>
    private void DropDraft()
    {
        _draftSave.Cancel();
        if (_employee is { } employee)
            _drafts.Delete(employee, DraftKey);
    }

    /// <summary>Документ — не «закрыть и плевать». Подтверждение только когда есть что терять: чисто
    /// просмотренная проведённая инвентаризация закрывается без вопросов.</summary>
    public override bool CanClose()
    {
        if (_dirty && !_inventory.IsPosted
            && !Dialogs.Confirm("В инвентаризации есть несохранённые подсчёты. Закрыть без сохранения? Черновик будет удалён."))
            return false;
        // _closed is set before the draft is dropped, so a save callback that still fires writes
        // nothing.
        _closed = true;
        DropDraft();
        return true;
    }

    /// <summary>
    /// With no product group and a posted document, the title reads "&lt;title&gt; — все товары
    /// (проведена)".
    /// </summary>
    public override string Title => $"{_inventory.Title} — {_inventory.ProductGroup?.Name ?? "все товары"}" +
                                    (_inventory.IsPosted ? " (проведена)" : "");

    public bool IsEditable => !_inventory.IsPosted;

    [ObservableProperty]
    private List<InventoryRow> _rows = [];

    private async Task LoadAsync(int id)
    {
        _inventory = await _inventories.GetAsync(id);
        Rows = _inventory.Lines.Select(l => new InventoryRow(l)).ToList();

        foreach (var row in Rows)
            row.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(InventoryRow.ActualText)) MarkDirty(); };
        // The flag is cleared after wiring because values just read from the database count as
        // saved, including on the reload after posting.
        _dirty = false;

        // A posted document gets no actions, so it can only be viewed.
        Actions = _inventory.IsPosted ? [] :
        [
            new DocumentAction("Сохранить", new AsyncRelayCommand(() => RunAsync(SaveCountsAsync, "Сохранено."))),
            new DocumentAction("Провести", new AsyncRelayCommand(PostAsync), IsAccent: true),
        ];
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsEditable));
    }

    private async Task SaveCountsAsync()
    {
        await _inventories.SaveCountsAsync(_inventory.Id,
            Rows.ToDictionary(r => r.LineId, r => r.Actual));
        _dirty = false;
        DropDraft();
    }

    private Task PostAsync() => RunAsync(async () =>
    {
        // The prompt counts only rows with non-blank text.
        var counted = Rows.Count(r => !string.IsNullOrWhiteSpace(r.ActualText));
        if (!Dialogs.Confirm($"Провести инвентаризацию? Остатки по {counted} посчитанным позициям станут равны факту. " +
                             "Непосчитанные строки ничего не меняют."))
            throw new OperationCanceledException();

        // Counts are saved first so posting uses the figures on screen; the reload then shows the
        // posted state, with an empty action list and an updated title.
        await SaveCountsAsync();
        await _inventories.PostAsync(_inventory.Id);
        await LoadAsync(_inventory.Id);
    }, "Инвентаризация проведена.");
}
