/*
 * Attaching a command to a DataGrid lets a double-click on a row, or plain Enter on the selected
 * row of a read-only grid, run that command with a null parameter. Setting the attached property
 * hooks the grid's preview mouse and key events, and clearing it unhooks them. The double-click
 * path walks up from the clicked element to its row and selects that row's item before running the
 * command, so the row reaches the command only through SelectedItem.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>
    /// Делает строку DataGrid кликабельной: двойной щелчок по любой ячейке — как кнопка
    /// «Открыть», и клавиша Enter с ряда.
    /// </summary>
    public static class RowDoubleClick
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(RowDoubleClick),
            new PropertyMetadata(null, OnCommandChanged));

        public static ICommand? GetCommand(DependencyObject element) => (ICommand?)element.GetValue(CommandProperty);
        public static void SetCommand(DependencyObject element, ICommand? value) => element.SetValue(CommandProperty, value);

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DataGrid grid) { return; }
            // Handlers are removed first so that replacing one command with another leaves each
            // handler attached once; removing a handler that is not attached does nothing.
            grid.PreviewMouseLeftButtonDown -= OnPreviewMouseDown;
            grid.PreviewKeyDown -= OnPreviewKeyDown;
            if (e.NewValue is not null)
            {
                grid.PreviewMouseLeftButtonDown += OnPreviewMouseDown;
                grid.PreviewKeyDown += OnPreviewKeyDown;
            }
        }

        /// <summary>Enter на выделенном ряду — тот же вход, что у двойного щелчка.</summary>
        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only unmodified Enter counts; Ctrl+Enter, Shift+Enter and the like stay with the
            // grid.
            if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) { return; }
            // Editable grids and grids with no selection keep their usual Enter behaviour.
            if (sender is not DataGrid { IsReadOnly: true, SelectedItem: not null } grid) { return; }
            var command = GetCommand(grid);
            // A focused editable TextBox or a ComboBox keeps Enter for itself.
            if (command is null || e.OriginalSource is TextBox { IsReadOnly: false } or ComboBox) { return; }
            if (!command.CanExecute(null)) { return; }
            e.Handled = true;
            command.Execute(null);
        }

        private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only the second press of a double-click acts; the first press passes through, so
            // ordinary selection still happens.
            if (e.ClickCount != 2 || sender is not DataGrid grid) { return; }
            var command = GetCommand(grid);
            if (command is null) { return; }
            // Ряд — над ячейкой, где был щелчок. На кнопках, полосах прокрутки и в редакторе — не наш жест.
            DataGridRow? row = null;
            // The walk stops at the grid itself, so a click on empty space below the rows finds no
            // row.
            for (DependencyObject? current = e.OriginalSource as DependencyObject;
                 current is not null && !ReferenceEquals(current, grid);
                 current = TreeWalk.Parent(current))
            {
                if (current is TextBox { IsReadOnly: false } or ButtonBase or ScrollBar) { return; }
                if (current is DataGridRow found) { row = found; break; }
            }
            if (row is null) { return; }
            // Selecting before CanExecute lets a command whose availability depends on the
            // selection see the clicked row.
            grid.SelectedItem = row.Item;
            if (!command.CanExecute(null)) { return; }
            e.Handled = true;
            command.Execute(null);
        }
    }
}
