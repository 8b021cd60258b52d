using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Maintenance;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Мягкая рекомендация из истории авто: строка рекомендации, её состояние
/// и команды отметки (взять в наряд, сделано не у нас, отказ, отмена).
/// </summary>
public sealed partial class HistoryRecommendationItem
{
    /// <summary>
    /// canMark decides whether the marking commands apply in the current order. pending marks a
    /// recommendation taken into this order but not saved yet.
    /// </summary>
    public HistoryRecommendationItem(RecommendationRow row, CarHistoryPanel panel,
        int currentOrderId, bool canMark, bool pending = false)
    {
        Row = row;
        _panel = panel;
        _currentOrderId = currentOrderId;
        CanMark = canMark;
        // When Pending is set, StateText shows it ahead of any stored state.
        Pending = pending;
    }

    /// <summary>Рекомендация взята в этот наряд —
    /// отметится, когда наряд сохранится.</summary>
    public bool Pending { get; }

    public RecommendationRow Row { get; }

    private readonly CarHistoryPanel _panel;
    /// <summary>
    /// StateText compares this with Row.DoneOrderId to say "in this order". An id of 0 never
    /// matches, so a recommendation done elsewhere is never shown as this order's.
    /// </summary>
    private readonly int _currentOrderId;

    public string Text => Row.Text;
    public bool IsOpen => Row.IsOpen;

    /// <summary>Можно ли ставить отметки в текущем наряде.</summary>
    public bool CanMark { get; }

    /// <summary>Строка состояния рекомендации с номером наряда или датой отметки.</summary>
    public string StateText => Pending
        ? "в этом наряде — отметится, когда наряд сохранится"
        : Row.State switch
    {
        RecommendationState.DoneHere => Row.DoneOrderId is { } d && d == _currentOrderId && _currentOrderId != 0
            ? "в этом наряде"
            : Row.DoneOrderId is { } n
                ? $"сделано у нас: ЗН № {n}"
                : "сделано у нас",
        RecommendationState.DoneElsewhere =>
            "сделано не у нас" + (Row.MarkedAt is { } m ? $" (отмечено {m:dd.MM.yyyy})" : ""),
        RecommendationState.Declined =>
            "клиент отказался" + (Row.MarkedAt is { } s ? $" {s:dd.MM.yyyy}" : "") + " — не напоминаем",
        _ => "",
    };

    /// <summary>
    /// All marking is done by the panel, which owns the list and reloads it.
    /// </summary>
    [RelayCommand]
    private Task Take() => _panel.TakeAsync(this);

    [RelayCommand]
    private Task Elsewhere() => _panel.MarkAsync(this, RecommendationState.DoneElsewhere);

    [RelayCommand]
    private Task Decline() => _panel.MarkAsync(this, RecommendationState.Declined);

    [RelayCommand]
    private Task Undo() => _panel.UndoAsync(this);
}

/// <summary>Группа мягких рекомендаций с заголовком.</summary>
public sealed record HistoryRecommendationGroup(
    string Title,
    IReadOnlyList<HistoryRecommendationItem> Items);

/// <summary>Что панели нужно, чтобы показать историю: авто, наряд, пробег,
/// позиции наряда, можно ли ставить в нём отметки и позиции, уже внесённые в наряд.</summary>
public sealed record CarHistoryRequest(
    int CarId,
    int OrderId,
    int? Mileage,
    IReadOnlyList<string> Works,
    bool CanEdit,
    IReadOnlyCollection<string>? Taken = null);
