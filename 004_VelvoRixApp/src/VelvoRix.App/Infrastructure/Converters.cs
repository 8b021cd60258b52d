/*
 * One-way value converters for XAML bindings: visibility from emptiness or a bool, a dash for
 * blank cells, money and quantity text. Each ConvertBack throws NotSupportedException, so these
 * converters fit only bindings that never write back.
 */
using System.Windows;
using System.Windows.Data;
using VelvoRix.Services;
using VelvoRix.Services.Stock;

namespace VelvoRix.App.Infrastructure;

public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Null or "" collapses, and parameter "not" inverts this: an empty value is then Visible and a
    /// filled one Collapsed. A whitespace-only string counts as filled here.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        (value is null or "") != (parameter as string == "not") ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Пустая строка в ячейке выглядит как незаполненная, а не как недогрузка таблицы.</summary>
public sealed class EmptyDashConverter : IValueConverter
{
    /// <summary>
    /// Unlike the visibility converter, whitespace-only strings also become a dash. Other values,
    /// including 0, pass through unchanged.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is null || value is string s && string.IsNullOrWhiteSpace(s) ? "—" : value;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>Копейки в сумму в рублях; с параметром "abs" показывается модуль суммы.</summary>
public sealed class MoneyConverter : IValueConverter
{
    /// <summary>
    /// Only a long is formatted; an int, a decimal or null gives "". With "abs", -15000 is
    /// formatted as 15000.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is long kopecks ? Money.FormatRubShort(parameter as string == "abs" ? Math.Abs(kopecks) : kopecks) : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class QtyConverter : IValueConverter
{
    /// <summary>
    /// Only a long is formatted; any other type gives an empty string.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is long qty ? Qty.Format(qty) : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class BoolToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null or a non-bool value stays Visible.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        value is true ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) =>
        throw new NotSupportedException();
}
