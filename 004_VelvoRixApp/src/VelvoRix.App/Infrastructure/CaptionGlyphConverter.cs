using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Значок по подписи для привязок: строка глифа, а для <see cref="Visibility"/> — видна ли она (нет значка — <c>Collapsed</c>).
/// Обратно не преобразует.
/// </summary>
public sealed class CaptionGlyphConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
	{
		var glyph = ButtonIcons.GlyphFor(value as string);
		return targetType == typeof(Visibility) ? glyph is null ? Visibility.Collapsed : Visibility.Visible : glyph ?? "";
	}

	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
