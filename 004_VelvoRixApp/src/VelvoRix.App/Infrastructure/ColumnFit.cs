/*
 * Watches headerless DataGrids and, after they load, resize or change items, checks on the
 * dispatcher whether their star columns left the table underfilled or stayed squeezed; if so, it
 * removes and re-adds all columns so layout recomputes. The Pending and Refitted attached values
 * keep one check queued per grid and one refit per width.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Serilog;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Таблицы без заголовков столбцов: если столбцы со звёздной шириной не заполнили таблицу или остались сжатыми при нехватке места,
/// столбцы перекладываются заново, чтобы раскладка пересчиталась. Заодно столбцам задаётся нижний предел ширины.
/// </summary>
public static class ColumnFit
{
	/// <summary>
	/// Pixel slack: columns whose widths sum to within 40 of the available room count as filling
	/// it.
	/// </summary>
	private const double FilledWithin = 40;

	public static readonly DependencyProperty WatchProperty =
		DependencyProperty.RegisterAttached("Watch", typeof(bool), typeof(ColumnFit), new(false, OnWatchChanged));

	public static bool GetWatch(DependencyObject element) => (bool)element.GetValue(WatchProperty);

	public static void SetWatch(DependencyObject element, bool value) => element.SetValue(WatchProperty, value);

	private static readonly DependencyProperty PendingProperty =
		DependencyProperty.RegisterAttached("Pending", typeof(bool), typeof(ColumnFit), new(false));

	/// <summary>Ширина, под которую столбцы уже переложены, — чтобы не перекладывать их снова при той же ширине.</summary>
	private static readonly DependencyProperty RefittedProperty =
		DependencyProperty.RegisterAttached("Refitted", typeof(double), typeof(ColumnFit), new(0d));

	private static void OnWatchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		// Only a change to true from a non-true value subscribes, so setting it true twice does
		// not double the handlers; they are never detached.
		if (d is not DataGrid grid || e.NewValue is not true || e.OldValue is true) return;
		grid.Loaded += (_, _) =>
		{
			GiveFloors(grid);
			ColumnFold.Watch(grid);
			// Clearing the remembered width lets a reloaded grid refit even at the width it had
			// before.
			grid.ClearValue(RefittedProperty);
			Later(grid);
		};
		grid.SizeChanged += (_, args) =>
		{
			if (args.WidthChanged) Later(grid);
		};
		((INotifyCollectionChanged)grid.Items).CollectionChanged += (_, _) => Later(grid);
	}

	/// <summary>Нижний предел ширины тем столбцам, у которых он не задан: заданной ширине — 85 % от неё (не меньше 44), звёздной — 96.</summary>
	private static void GiveFloors(DataGrid grid)
	{
		foreach (var column in grid.Columns)
		{
			if (ColumnFold.IsMore(column) || column.ReadLocalValue(DataGridColumn.MinWidthProperty) != DependencyProperty.UnsetValue) continue;
			// For example, width 200 gives min(200, max(170, 44)) = 170, while width 40 gives
			// min(40, 44) = 40, so a floor never exceeds the width itself.
			if (column.Width.IsAbsolute && column.Width.Value > 0)
				column.MinWidth = Math.Round(Math.Min(column.Width.Value, Math.Max(column.Width.Value * 0.85, 44)));
			else if (column.Width.IsStar)
				column.MinWidth = 96;
		}
	}

	private static void Later(DataGrid grid)
	{
		// Pending collapses bursts of size and item changes into one queued check.
		if (grid.GetValue(PendingProperty) is true || grid.HeadersVisibility.HasFlag(DataGridHeadersVisibility.Column)) return;
		grid.SetValue(PendingProperty, true);
		// Background priority runs the check after pending layout work, so ActualWidth values are
		// current.
		grid.Dispatcher.BeginInvoke(new Action(() =>
		{
			grid.ClearValue(PendingProperty);
			Check(grid);
		}), DispatcherPriority.Background);
	}

	private static void Check(DataGrid grid)
	{
		if (!grid.IsLoaded || !grid.IsVisible || grid.Items.Count == 0) return;
		var visible = grid.Columns.Where(c => c.Visibility == Visibility.Visible).ToList();
		if (!visible.Any(c => c.Width.IsStar)) return;
		var used = visible.Sum(c => c.ActualWidth);
		var room = grid.ActualWidth - grid.Padding.Left - grid.Padding.Right - grid.BorderThickness.Left - grid.BorderThickness.Right;
		// Squeezed means the columns overflow by more than 2 while some star column is still wider
		// than its floor.
		var squeezed = used > room + 2 && visible.Any(c => c.Width.IsStar && c.ActualWidth > c.MinWidth + 1);
		// With room 800, used 740 triggers a refit (740 < 760), used 770 does not; a second pass
		// at the same room within 1 pixel is skipped.
		if (room <= 0 || (!squeezed && used >= room - FilledWithin) || Math.Abs((double)grid.GetValue(RefittedProperty) - room) < 1) return;
		grid.SetValue(RefittedProperty, room);
		Log.Information("The columns of a table without headers did not fill it ({Used:0} of {Room:0}) — taken anew", used, room);
		var columns = grid.Columns.ToList();
		// Re-adding the same column instances makes the grid lay them out from scratch.
		grid.Columns.Clear();
		foreach (var column in columns) grid.Columns.Add(column);
	}
}
