using VelvoRix.Data.Entities;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Редактор стоимости нормо-часа группы: свою ставку, пусто — общая.</summary>
public partial class GroupHourRateEditorViewModel : EditorViewModel
{
  /// <summary>Группа.</summary>
  private readonly WorkGroup _group;

  /// <summary>Общая стоимость часа в копейках.</summary>
  private readonly long _generalRate;

  /// <summary>Сохраняет ставку; null — стать на общую.</summary>
  private readonly Func<long?, Task> _save;

  /// <summary>Стоимость часа группы в копейках, пусто — общая.</summary>
  [ObservableProperty] public partial string Rate { get; set; }

  public GroupHourRateEditorViewModel(WorkGroup group, long generalRate, string? rateText, Func<long?, Task> save)
  {
    _group = group;
    _generalRate = generalRate;
    _save = save;
    Rate = rateText ?? "";
  }

  public override string Title => $"Стоимость нормо-часа — «{_group.Name}»";

  public string Hint =>
      $"Пусто — общая, {Money.FormatRub(_generalRate)}. " +
      "Цены работ группы по норме пересчитаются сразу; в нарядах цены остаются, какие были.";

  /// <summary>
  /// Empty text should reach _save as null, which moves the group back to the general rate. Work
  /// prices by norm are recalculated, and prices already in orders stay as they were.
  /// </summary>
  protected override Task SaveAsync() => _save(Money.ParseOptional(Rate, "Стоимость нормо-часа"));
}
