using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Tires;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Выдача шин из хранения: когда пришли за комплектом и какой оформляется наряд.
/// Если шины остались за просроченный срок - отдельной суммой в наряд идёт доплата.</summary>
public partial class TireIssueViewModel : EditorViewModel
{
    private readonly TireStorageService _tires;
    private readonly TireStorageRow _row;

    /// <summary>Сама закрывшая выдачу запись; null - окно закрыли.</summary>
    public TireStorage? Issued { get; private set; }

    /// <summary>Кто оставлял комплект - «Клиент · марка · номер».</summary>
    public string Who => string.Join(" · ", new[] { _row.Client, _row.Car, _row.Plate }.Where(x => !string.IsNullOrWhiteSpace(x)));

    /// <summary>Что сдали: сезон, число колёс, размер, диски, место и дата приёма.</summary>
    public string SetText
    {
        get
        {
            var t = _row.Storage;
            var head = (TireStorageService.SeasonText(t.Season) + " " + t.Tires).Trim();
            return head + $", {t.WheelCount} × {t.Size} {(t.OnRims ? "на дисках" : "без дисков")} · " +
                   $"место {t.Place} · принято {t.AcceptedAt:dd.MM.yyyy}";
        }
    }

    /// <summary>Состояние набора на момент приёма: крепёж, протектор, замечания.</summary>
    public string TakenText
    {
        get
        {
            var t = _row.Storage;
            var fit = string.Join(", ", new[] { t.WithBolts ? "болты / гайки" : null, t.WithCaps ? "колпаки" : null,
                                            t.WithLocks ? "секретки" : null }.Where(x => x is not null));
            return "При приёме: " + string.Join("; ", new[] { t.Tread is null ? null : "протектор " + t.Tread + " мм",
                                                              t.Defects, fit.Length > 0 ? fit : "без крепежа" }.Where(x => x is not null)!);
        }
    }

    /// <summary>За просрочку положена доплата - отдельной строкой выбирают наряд.</summary>
    public bool HasFee => _row.OverdueFee > 0;

    /// <summary>Срок и доплата одной строкой: в срок - без доплаты, нет - вот такая сумма.</summary>
    public string TermText => HasFee
        ? $"Срок был до {_row.Storage.Until:dd.MM.yyyy}: просрочка — {_row.OverdueText}, доплата {Money.FormatRub(_row.OverdueFee)}. Она добавится строкой в наряд."
        : $"Срок до {_row.Storage.Until:dd.MM.yyyy} — в срок, доплаты нет.";

    /// <summary>Наряды на выдаче: открытые наряды клиента и «новый наряд» в начале.</summary>
    [ObservableProperty] private List<OrderChoice> _orders = [];
    [ObservableProperty] private OrderChoice? _selectedOrder;

    [ObservableProperty] private bool _seasonChange;

    private TireIssueViewModel(TireStorageService tires, TireStorageRow row) { _tires = tires; _row = row; }

    public static async Task<TireIssueViewModel> CreateAsync(TireStorageService tires, OrderServices s, TireStorageRow row)
    {
        var dialog = new TireIssueViewModel(tires, await tires.GetAsync(row.Storage.Id));
        if (dialog.HasFee)
        {
            var open = await s.Orders.OpenForAsync(row.Storage.ClientId, row.Storage.CarId);
            dialog.Orders = [new OrderChoice(null, "новый наряд"),
                ..open.Select(o => new OrderChoice(o.Order.Id, $"наряд № {o.Order.Id} от {o.Order.Date:dd.MM.yyyy} (открыт)"))];
            dialog.SelectedOrder = dialog.Orders.Count > 1 ? dialog.Orders[1] : dialog.Orders[0];
        }
        return dialog;
    }

    public override string Title => $"Выдать шины № {_row.Storage.Id}";
    public override string SubmitCaption => "Выдать";
    public override double DialogWidth => 600;

    protected override async Task SaveAsync() => Issued = await _tires.IssueAsync(_row.Storage.Id, SelectedOrder?.Id);
}
