using System.Windows;
using VelvoRix.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка предпросмотра перевода: цена считается по норме, округлённой до 0,1 часа.</summary>
public partial class NormConversionItem(NormConversionRow row) : ObservableObject
{
  public NormConversionRow Row { get; } = row;

  public string Name => Row.GroupName == null
      ? Row.Name
      : $"{Row.Name} ({Row.GroupName})";

  public string Hours => NormHours.Format(Row.Hours);

  public string OldPrice => Money.FormatRub(Row.OldPrice);

  public string NewPrice => Money.FormatRub(Row.NewPrice);

  /// <summary>Оставить прежнюю цену: работа станет с фиксированной ценой.</summary>
  [ObservableProperty] public partial bool KeepPrice { get; set; }
}

/// <summary>Перевод прайса со сдельной оплаты на нормо-часы: показ перемен и выбор работ с сохранением цены.</summary>
public partial class NormConversionViewModel : EditorViewModel
{
  /// <summary>Сервис перевода.</summary>
  private readonly NormHoursService _normHours;

  /// <summary>Стоимость нормо-часа.</summary>
  private readonly long _hourRate;

  /// <summary>Всего работ в прайсе — для подписи.</summary>
  private readonly int _total;

  public override string Title => "Перевод прайса на нормо-часы";

  /// <summary>Ширина диалога: таблицу перемен видно целиком.</summary>
  public override double DialogWidth => 820;

  public override string SubmitCaption => "Перевести";

  /// <summary>Строки, где цена меняется; остальным проставится норма без изменения цены.</summary>
  public IReadOnlyList<NormConversionItem> Items { get; }

  /// <summary>Перемены есть — иначе всё просто проставят нормами, сверять особо нечего.</summary>
  public bool HasChanges => Items.Count > 0;

  public string Summary =>
      $"Норма каждой работы = её цена ÷ {Money.FormatRub(_hourRate)} за час (или своя стоимость часа группы), до 0,1 часа; " +
      $"цена работы = норма × стоимость часа, до рубля. Работ в прайсе — {_total}. " +
      (Items.Count == 0
          ? "Цены всех работ останутся прежними."
          : $"У {Items.Count} цена от округления нормы изменится — они ниже. Отметьте «Оставить цену», если цена " +
            "должна остаться прежней (работа станет с фиксированной ценой, часы для зарплаты считаются из цены).");

  public NormConversionViewModel(NormHoursService normHours, long hourRate, IReadOnlyList<NormConversionRow> rows)
  {
    _normHours = normHours;
    _hourRate = hourRate;
    _total = rows.Count;
    // Only rows whose price changes are listed. _total still counts every row, so the summary can
    // state the full price-list size.
    Items = [.. rows.Where(r => r.PriceChanges).Select(r => new NormConversionItem(r))];
  }

  [RelayCommand]
  private void KeepAll()
  {
    // This toggles the whole list. If any row is unticked, all rows get ticked; if all are already
    // ticked, all get unticked. On an empty list, Any is false and the loop does nothing.
    var all = Items.Any(i => !i.KeepPrice);
    foreach (var item in Items)
    {
      item.KeepPrice = all;
    }
  }

  /// <summary>
  /// Only ticked rows are passed as works that keep their price. Everything else, including rows
  /// never listed because their price does not change, goes onto norms.
  /// </summary>
  protected override Task SaveAsync() => _normHours.SwitchToHoursAsync(_hourRate,
      Items.Where(i => i.KeepPrice).Select(i => i.Row.WorkId).ToHashSet());
}
