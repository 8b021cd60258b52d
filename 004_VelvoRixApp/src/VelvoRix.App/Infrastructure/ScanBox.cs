/*
 * Attaching a command to a TextBox makes it a scanner input field: the GS group separator is put
 * into the text either from Ctrl+] or when it arrives as text input, and Enter pushes the text to
 * its binding and then runs the command with no parameter. A non-null command hooks the key and
 * text-input preview events; null unhooks them. Both insertion paths share one helper that
 * replaces the selection and puts the caret after the inserted text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>
    /// Поле для ввода со сканера: разделитель групп GS (0x1D) вставляется в текст — и с
    /// клавиатуры (Ctrl+]), и обычным символом; Enter выполняет команду.
    /// </summary>
    public static class ScanBox
    {
        private const string Gs = "\u001D";

        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(ScanBox), new PropertyMetadata(null, OnCommandChanged));

        public static ICommand? GetCommand(DependencyObject element) => (ICommand?)element.GetValue(CommandProperty);
        public static void SetCommand(DependencyObject element, ICommand? value) => element.SetValue(CommandProperty, value);

        private static void OnCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox box) { return; }
            box.PreviewKeyDown -= OnPreviewKeyDown;
            box.PreviewTextInput -= OnPreviewTextInput;
            if (e.NewValue is not null)
            {
                box.PreviewKeyDown += OnPreviewKeyDown;
                box.PreviewTextInput += OnPreviewTextInput;
            }
        }

        private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var box = (TextBox)sender;
            // Ctrl with another modifier, such as Ctrl+Shift+], does not match.
            if (e.Key == Key.OemCloseBrackets && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Insert(box, Gs);
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Привязка TextBox.Text обновляется по потере фокуса: перед командой текст отдаётся вручную.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                var command = GetCommand(box);
                if (command is not null && command.CanExecute(null)) { command.Execute(null); }
                // Enter is marked handled even when there is no command or it refuses, so the box
                // itself never acts on Enter.
                e.Handled = true;
            }
        }

        private static void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // GS может прийти обычным символом текста — его вставляем сами.
            if (!e.Text.Contains(Gs, StringComparison.Ordinal) && !e.ControlText.Contains(Gs, StringComparison.Ordinal)) { return; }
            // Text is preferred, and ControlText is used when Text is empty; the whole input
            // string is inserted, not only the GS.
            Insert((TextBox)sender, e.Text.Length > 0 ? e.Text : e.ControlText);
            e.Handled = true;
        }

        private static void Insert(TextBox box, string text)
        {
            // The selection is replaced: for "ABCD" with selection start 2 and length 1, inserting
            // GS yields "AB", GS, "D" with the caret at 3.
            var at = box.SelectionStart;
            box.Text = box.Text.Remove(at, box.SelectionLength).Insert(at, text);
            box.CaretIndex = at + text.Length;
        }
    }
}
