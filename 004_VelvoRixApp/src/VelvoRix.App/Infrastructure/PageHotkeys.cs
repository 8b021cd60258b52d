using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using VelvoRix.App.Views;

namespace VelvoRix.App.Infrastructure;

/// Общие клавиатурные сокращения для всех страниц:
/// Insert/Delete/F5/Ctrl+P/Ctrl+S/F9 вызывают кнопку страницы по её подписи, Ctrl+F —
/// строку поиска, F1 — помощь по окну. Сопоставление по <c>name=</c> или тексту
/// кнопки, чтобы окно не зависело от Command конкретной кнопки.
public static class PageHotkeys
{
    /// <summary>
    /// Entries are tried in this order and the first one that presses a button wins. F5 captions
    /// must match exactly, while the others match by prefix. NeedsGrid means the entry fires only
    /// when focus is inside a DataGrid.
    /// </summary>
    private static readonly (Key Key, ModifierKeys Modifiers, Func<string, bool> Caption, bool NeedsGrid)[] Keys =
    [
        (Key.Insert, ModifierKeys.None, c => c.StartsWith("Нов") || c.StartsWith("Добавить"), false),
        (Key.Delete, ModifierKeys.None, c => c.StartsWith("Удалить") || c.StartsWith("Удаление") || c == "Убрать", true),
        (Key.F5, ModifierKeys.None, c => c is "Показать" or "Сформировать" or "Обновить" or "Показать заказы", false),
        (Key.P, ModifierKeys.Control, c => c.StartsWith("Печать"), false),
        (Key.S, ModifierKeys.Control, c => c.StartsWith("Сохранить"), false),
        (Key.F9, ModifierKeys.None, c => c.StartsWith("Принять оплату"), false),
    ];

    /// <param name="window">Окно страницы: его PreviewKeyDown принимает все сокращения.</param>
    public static void Attach(Window window, Func<DependencyObject> scope, Func<string>? helpTopic = null) =>
        window.PreviewKeyDown += (_, e) =>
        {
            // F1 — помощь по текущему окну. Проверяется раньше OnKey: при
            // пустом scope OnKey выходит сразу.
            if (e.Key == Key.F1 && helpTopic is not null && Keyboard.Modifiers == ModifierKeys.None)
            {
                HelpWindow.Open(helpTopic());
                e.Handled = true;
                return;
            }

            // scope is evaluated on every keystroke and may return null, which disables everything
            // except F1.
            OnKey(e, scope());
        };

    private static void OnKey(KeyEventArgs e, DependencyObject? scope)
    {
        // Skips keys already handled by an earlier PreviewKeyDown handler.
        if (scope is null || e.Handled)
            return;

        // Null when the focused element is not a DependencyObject. Delete is then never handled,
        // and the button search starts directly from scope.
        var focused = Keyboard.FocusedElement as DependencyObject;

        // Фокус в поле, куда набирается текст.
        var typing = focused is TextBox { IsReadOnly: false }
                     || focused is PasswordBox
                     || (focused is ComboBox { IsEditable: true });

        // Ctrl+F — строка поиска страницы: видимый TextBox, привязанный к Search/SearchText.
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Depth-first visual-tree order, so the first matching search box wins.
            var box = Descendants(scope).OfType<TextBox>().FirstOrDefault(IsSearchBox);
            if (box is not null)
            {
                box.Focus();
                box.SelectAll();
                e.Handled = true;
            }
            return;
        }

        foreach (var (key, modifiers, caption, needsGrid) in Keys)
        {
            if (e.Key != key || Keyboard.Modifiers != modifiers)
                continue;

            // В поле ввода Insert/Delete остаются за полем и кнопку страницы не нажимают.
            if (typing && modifiers == ModifierKeys.None && key is (Key.Insert or Key.Delete))
                continue;

            // Удаление — только когда фокус внутри списка.
            if (needsGrid && FindAncestor<DataGrid>(focused) is null)
                continue;

            var button = Nearest(focused, scope, caption);
            if (button is null)
            {
                // Без подходящей кнопки F5 обновляет список периода страницы.
                if (key == Key.F5 && Descendants(scope).OfType<PeriodBar>().FirstOrDefault() is { } bar)
                {
                    bar.Refresh();
                    e.Handled = true;
                }
                // Without a PeriodBar, Handled stays false and the key reaches the focused
                // control.
                continue;
            }

            // Набранное в поле ещё не ушло в источник (до LostFocus) — сбросить его
            // биндинг перед командой.
            if (focused is TextBox { } inputBox
                && BindingOperations.GetBindingExpression(inputBox, TextBox.TextProperty) is { } expression)
                expression.UpdateSource();

            Press(button);
            // Set even when CanExecute returned false, so the key is consumed either way.
            e.Handled = true;
            return;
        }
    }

    /// <summary>Кнопка страницы ближе к фокусу; иначе любая с подходящей подписью (первая в дереве).</summary>
    private static Button? Nearest(DependencyObject? from, DependencyObject scope, Func<string, bool> caption)
    {
        // Each ancestor's whole subtree is searched, so nearer buttons win. If focus lies outside
        // scope, the walk climbs to the root before the fallback.
        for (var node = from; node is not null; node = TreeWalk.Parent(node))
        {
            var found = Find(node, caption);
            if (found is not null)
                return found;

            if (ReferenceEquals(node, scope))
                break;
        }
        // Also covers a null focus.
        return Find(scope, caption);
    }

    private static Button? Find(DependencyObject root, Func<string, bool> caption) =>
        Descendants(root).OfType<Button>().FirstOrDefault(b =>
            b.IsVisible && b.IsEnabled
            && CaptionOf(b) is { } text
            && caption(text));

    private static string? CaptionOf(Button button)
    {
        // Без name= берётся текстовое содержимое кнопки.
        var name = AutomationProperties.GetName(button);
        // Non-string Content yields null, so such a button matches only through
        // AutomationProperties.Name.
        return !string.IsNullOrEmpty(name) ? name : button.Content as string;
    }

    private static void Press(Button button)
    {
        if (button.Command is { } command)
        {
            // When CanExecute is false, nothing runs.
            if (command.CanExecute(button.CommandParameter))
                command.Execute(button.CommandParameter);
        }
        else
        {
            button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, button));
        }
    }

    /// <summary>
    /// Only a plain Binding with exactly this path counts.
    /// </summary>
    private static bool IsSearchBox(TextBox box) =>
        box.IsVisible && box.IsEnabled
        && BindingOperations.GetBinding(box, TextBox.TextProperty)?.Path?.Path is "Search" or "SearchText";

    /// <summary>
    /// Lazy pre-order walk, so FirstOrDefault stops at the first hit without visiting the rest of
    /// the tree.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (var nested in Descendants(child))
                yield return nested;
        }
    }

    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            // The element itself counts as its own ancestor.
            if (element is T wanted)
                return wanted;

            element = TreeWalk.Parent(element);
        }

        return null;
    }

}
