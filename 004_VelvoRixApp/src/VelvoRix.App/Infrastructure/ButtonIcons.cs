using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Значки у кнопок — <b>привязанное</b> (attached) свойство, чтобы не трогать ни одно окно: поставили <c>ButtonIcons.Enabled="True"</c> (оно наследуется вниз по дереву),
/// и глиф сам встал перед подписью, подобранный по её смыслу (см. <see cref="Rules"/>). Подписи нет в списке — кнопка остаётся без значка, как и была.
/// </summary>
public static class ButtonIcons
{
	/// <summary>Включает значок. Кнопка украшается при каждом <see cref="FrameworkElement.Loaded">Loaded</see> и сразу, если она уже загружена.</summary>
	public static readonly DependencyProperty EnabledProperty =
		DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ButtonIcons),
			new FrameworkPropertyMetadata(false,
				FrameworkPropertyMetadataOptions.Inherits, OnEnabledChanged));

	public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

	public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

	public const string IconFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

	/// <summary>По смыслу, не по точному тексту: сравнивается начало подписи или подпись целиком; решает первое совпадение.</summary>
	private static readonly (Func<string, bool> When, string Glyph)[] Rules =
	{
		(t => t.StartsWith("Записать на ремонт"), "\uE787"),
		(t => t == "Приход…", "\uE710"),
		(t => t == "Удаление…", "\uE74D"),
		(t => t == "Расход…", "\uE738"),
		(t => t.StartsWith("Нов") || t.StartsWith("Добавить") || t.StartsWith("Принять на хранение"), "\uE710"),
		(t => t.StartsWith("Изменить"), "\uE70F"),
		(t => t == "Открыть" || t.StartsWith("Открыть наряд") || t.StartsWith("Наряд по записи"), "\uE8A7"),
		(t => t.StartsWith("Удалить") || t == "Убрать", "\uE74D"),
		(t => t.StartsWith("Печать"), "\uE749"),
		(t => t == "Документы", "\uE8A5"),
		(t => t.StartsWith("Фото"), "\uE722"),
		(t => t.StartsWith("QR"), "\uED14"),
		(t => t.StartsWith("Выгрузить в Excel"), "\uE9F9"),
		(t => t == "Показать" || t == "Сформировать" || t == "Показать заказы" || t == "Обновить" || t.StartsWith("Проверить обновления"), "\uE72C"),
		(t => t.StartsWith("Принять оплату") || t.StartsWith("Выплатить"), "\uE8C7"),
		(t => t == "Провести", "\uE73E"),
		(t => t.StartsWith("Сохранить"), "\uE74E"),
		(t => t.StartsWith("Загрузить у поставщика"), "\uE896"),
		(t => t.StartsWith("Загрузить из файла"), "\uE8E5"),
		(t => t.StartsWith("Из файла"), "\uE8E5"),
		(t => t == "Отменить запись", "\uE711"),
		(t => t == "Позвонить", "\uE717"),
		(t => t == "Клиент", "\uE77B"),
		(t => t == "Перезвонили", "\uE73E"),
		(t => t == "Выше", "\uE74A"),
		(t => t == "Ниже", "\uE74B"),
		(t => t == "По должностям", "\uE8CB"),
		(t => t.StartsWith("Заполнить"), "\uE70F"),
		(t => t.StartsWith("Весь прайс"), "\uE8FD"),
		(t => t == "Своя работа", "\uE710"),
		(t => t.StartsWith("Комплекс"), "\uE8F1"),
		(t => t.StartsWith("Исполнители"), "\uE716"),
		(t => t.StartsWith("Подбор"), "\uE721"),
		(t => t.StartsWith("Из прихода"), "\uE7B8"),
		(t => t.StartsWith("Открыть справку"), "\uE82D"),
		(t => t.StartsWith("Пройти обучение"), "\uE7BE"),
		(t => t.StartsWith("Сменить мастера"), "\uE748"),
		(t => t.StartsWith("Проверить подключение"), "\uE703"),
		(t => t.StartsWith("Выбрать папку"), "\uE8B7"),
		(t => t == "Справка", "\uE82D"),
	};

	public static string? GlyphFor(string? caption)
	{
		if (string.IsNullOrWhiteSpace(caption)) return null;
		var text = caption.Trim();
		foreach (var (when, glyph) in Rules) if (when(text)) return glyph;
		return null;
	}

	private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not Button button || e.NewValue is not true) return;
		button.Loaded -= OnLoaded;
		button.Loaded += OnLoaded;
		if (button.IsLoaded) Decorate(button);
	}

	private static void OnLoaded(object sender, RoutedEventArgs e) => Decorate((Button)sender);

	/// <summary>
	/// Только у тех кнопок, Content которых — сырой текст и не привязан: привязанная подпись поменяется, и значок к ней не подходил бы.
	/// </summary>
	private static void Decorate(Button button)
	{
		if (button.Content is not string caption || BindingOperations.IsDataBound(button, ContentControl.ContentProperty)) return;
		var glyph = GlyphFor(caption);
		if (glyph is null) return;
		AutomationProperties.SetName(button, caption);
		button.Content = Content(glyph, caption);
	}

	public static StackPanel Content(string glyph, string caption) => new()
	{
		Orientation = Orientation.Horizontal,
		Children =
		{
			new TextBlock { Text = glyph, FontFamily = new FontFamily(IconFont), FontSize = 14, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center },
			new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center },
		},
	};
}
