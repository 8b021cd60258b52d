using System.Collections.Generic;
using System.Linq;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Редактор работы из прайса.</summary>
public partial class WorkEditorViewModel : EditorViewModel
{
  /// <summary>Сервис каталога работ.</summary>
  private readonly WorkCatalogService _works;

  /// <summary>Редактируемая работа; null — новая, созданная в прайсе.</summary>
  private readonly Work? _work;

  /// <summary>Сотрудники для сверки исполнителей в названиях типовых исполнителей.</summary>
  private readonly List<Employee> _employees;

  /// <summary>Группы работ — подсказки; на работу можно произвольную.</summary>
  private readonly IReadOnlyList<WorkGroup> _groups;

  /// <summary>Настройки оплаты: сдельно или по нормо-часам, и стоимость часа для расчёта.</summary>
  private readonly NormHoursSettings _pricing;

  /// <summary>Название группы.</summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(DefaultExecutorsText), nameof(HoursText))] public partial string GroupName { get; set; }

  /// <summary>Название работы.</summary>
  [ObservableProperty] public partial string Name { get; set; }

  /// <summary>Цена текстом; при почасовой оплате пересчитывается из нормы, если цена не фиксированная.</summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(HoursText))] public partial string Price { get; set; }

  /// <summary>Норма времени, часы. Цена = норма × стоимость того часа, в котором введена норма, до рубля.</summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(HoursText))] public partial string Norm { get; set; }

  /// <summary>У работы своя цена: держим её при смене часа и стоимости часа, почасовой расчёт зарплаты берёт её.</summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(HoursText), nameof(PriceEditable))] public partial bool FixedPrice { get; set; }

  /// <summary>Цена вводится вручную: почасово — только при фиксированной, при сдельной — всегда.</summary>
  public bool PriceEditable => !ByHours || FixedPrice;

  /// <summary>Стоимость часа для этой работы — по её группе: своя ставка группы или общая.</summary>
  private long HourRate => _pricing.RateFor(_groups.FirstOrDefault(g =>
      string.Equals(g.Name, GroupName?.Trim(), System.StringComparison.CurrentCultureIgnoreCase)));

  /// <summary>Активна.</summary>
  [ObservableProperty] public partial bool IsActive { get; set; }

  /// <summary>В работе взяли пару деталей.</summary>
  [ObservableProperty] public partial bool IsPaired { get; set; }

  /// <summary>Служебное примечание.</summary>
  [ObservableProperty] public partial string? Note { get; set; }

  /// <summary>Исполнители по умолчанию для этой работы.</summary>
  [ObservableProperty, NotifyPropertyChangedFor(nameof(DefaultExecutorsText))] public partial List<ExecutorData> DefaultExecutors { get; set; }

  /// <summary>Сводка исполнителей текстом для подписи под кнопкой.</summary>
  public string DefaultExecutorsText
  {
    get
    {
      // Executors whose EmployeeId is not in _employees show as "?". A 100 % share is left out of
      // the caption.
      if (DefaultExecutors.Count > 0)
      {
        return string.Join(", ", DefaultExecutors.Select(e =>
            (_employees.FirstOrDefault(x => x.Id == e.EmployeeId)?.FullName ?? "?")
            + (e.SharePercent == 100m ? "" : " " + $"{Percent.Format(e.SharePercent)} %")));
      }

      // The group is matched the same way as HourRate: trimmed name, ignoring case in the current
      // culture. A typed name that matches no group gives the fallback caption.
      var group = _groups.FirstOrDefault(g => string.Equals(g.Name, GroupName?.Trim(), System.StringComparison.CurrentCultureIgnoreCase));
      return group is { DefaultExecutors.Count: > 0 }
          ? $"свои не заданы — подставятся исполнители группы «{group.Name}»: " +
            string.Join(", ", group.DefaultExecutors.Select(e => e.Title))
          : "не заданы — в наряде подставится «Исполнитель для новых работ»";
    }
  }

  /// <summary>Новая работа с подсказками.</summary>
  /// <param name="works">Сервис каталога работ.</param>
  /// <param name="groups">Группы работ.</param>
  /// <param name="work">Редактируемая работа; null — новая.</param>
  /// <param name="defaultGroup">В какой группе открыта новая работа.</param>
  /// <param name="employees">Сотрудники для подбора исполнителей.</param>
  /// <param name="pricing">Настройки оплаты: сдельная или почасовая, стоимость часа.</param>
  public WorkEditorViewModel(WorkCatalogService works, IReadOnlyList<WorkGroup> groups, Work? work, string defaultGroup,
    List<Employee> employees, NormHoursSettings pricing)
  {
    _works = works;
    _work = work;
    _employees = employees;
    _groups = groups;
    _pricing = pricing;
    // The work's executors are copied into a new list, so editing here leaves the entity's
    // collection alone until save. The ?? [] keeps DefaultExecutorsText from meeting null on a new
    // work.
    DefaultExecutors = work?.DefaultExecutors.Select(e => new ExecutorData(e.EmployeeId, e.SharePercent, null)).ToList() ?? [];
    GroupNames = [.. groups.Select(g => g.Name)];
    GroupName = work?.WorkGroup?.Name ?? defaultGroup;
    Name = work?.Name ?? "";
    Price = work == null ? "" : Money.ToInput(work.Price);
    Norm = work?.NormHours is { } norm ? NormHours.Format(norm) : "";
    FixedPrice = work?.FixedPrice ?? false;
    IsActive = work?.IsActive ?? true;
    IsPaired = work?.IsPaired ?? false;
    Note = work?.Note;
  }

  public override string Title => _work == null ? "Новая работа" : _work.Name;

  /// <summary>Группы работ — подсказки, на работу можно произвольную.</summary>
  public IReadOnlyList<string> GroupNames { get; }

  /// <summary>При почасовой оплате цена считается по норме времени до рубля, и вручную её задают только фиксированную.</summary>
  public bool ByHours => _pricing.ByHours;

  /// <summary>Подводка к цене: как цена считается из группы (часовая ставка или общая) и нормы; сумма для зарплаты механика — цена делённая на стоимость часа.</summary>
  public string HoursText
  {
    get
    {
      if (!ByHours)
      {
        return "";
      }
      // Rate comes from the group currently typed. Changing GroupName refreshes this text through
      // NotifyPropertyChangedFor.
      var rate = HourRate;
      if (FixedPrice)
      {
        // Цена фиксированная — переводить её в норму не надо; зарплата по ней считается через стоимость
        // часа — цену делят на часовую ставку, чтобы получить часы для начислений.
        return !Money.TryParse(Price, out var p) ? ""
            : $"Для зарплаты механика — {NormHours.Format(NormHours.HoursOf(p, rate))} ч " +
              $"(цена ÷ {Money.FormatRub(rate)} за час).";
      }
      try
      {
        // Parse throws ServiceException on bad or empty input; the catch below turns that into the
        // general hint. For example, a norm of 1,5 h at 1 200 ₽ per hour shows a price of 1 800 ₽.
        var norm = NormHours.Parse(Norm, "Норма, ч");
        return $"Цена: {Money.FormatRub(NormHours.PriceOf(norm, rate))} = {NormHours.Format(norm)} ч × {Money.FormatRub(rate)} за час.";
      }
      catch (ServiceException)
      {
        return $"Стоимость нормо-часа — {Money.FormatRub(rate)}; цена = норма × стоимость часа, до рубля.";
      }
    }
  }

  /// <summary>«Редактировать…» в бэкстейдже исполнителей по умолчанию — редактор группы исполнителей на месте.</summary>
  [RelayCommand]
  private void EditDefaultExecutors()
  {
    var editor = new ExecutorsEditorViewModel(string.IsNullOrWhiteSpace(Name) ? "новая работа" : Name,
        _employees, DefaultExecutors, 0L, 0L);
    // Result is taken only when the dialog is confirmed. On cancel the previous list stays.
    if (EditDialog.Open(editor))
    {
      DefaultExecutors = editor.Result;
    }
  }

  /// <summary>
  /// With hourly pay and no fixed price, the Price text is ignored and the stored price (0 for a
  /// new work) is sent, while the norm is parsed and may throw on bad input. In every other case
  /// the price must parse and the norm is sent as null. In piecework mode the work's stored
  /// FixedPrice flag is passed through unchanged, so switching the pay mode later finds it intact.
  /// </summary>
  protected override Task SaveAsync() => _works.SaveAsync(new WorkData(
      _work?.Id ?? 0,
      GroupName,
      Name,
      ByHours && !FixedPrice ? (_work?.Price ?? 0) : Money.Parse(Price, "Цена"),
      IsActive,
      Note,
      DefaultExecutors,
      IsPaired,
      ByHours && !FixedPrice ? NormHours.Parse(Norm, "Норма, ч") : null,
      ByHours ? FixedPrice : _work?.FixedPrice ?? false)
  { Version = _work?.Version });

}
