using System.Windows;
using System.Windows.Controls;

namespace VelvoRix.App.Infrastructure
{
    /// <summary>
    /// Привязываемый текст для PasswordBox: PasswordBox.Password не свойство зависимости,
    /// и привязать его напрямую нельзя.
    /// </summary>
    public static class SecretBox
    {
        /// <summary>
        /// It is two-way by default, so a binding written without Mode still pushes the typed
        /// password to its source.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(SecretBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextChanged, Hook));

        /// <summary>
        /// This guards against subscribing to PasswordChanged more than once, since coercion runs
        /// repeatedly.
        /// </summary>
        private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
            "Hooked", typeof(bool), typeof(SecretBox), new PropertyMetadata(false));

        public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
        public static void SetText(DependencyObject element, string? value) => element.SetValue(TextProperty, value);

        // Приведение вызывается при каждой оценке значения, и когда привязка приносит то же, что по умолчанию:
        // PasswordChanged подключается и там, где изменения свойства не было.
        private static object Hook(DependencyObject d, object value)
        {
            if (d is PasswordBox box && !(bool)box.GetValue(HookedProperty))
            {
                box.SetValue(HookedProperty, true);
                // Each keystroke writes Text. OnTextChanged ignores non-empty values, so no loop
                // forms.
                box.PasswordChanged += (_, _) => SetText(box, box.Password);
            }
            return value;
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PasswordBox box) { return; }
            // Из привязки принимается только очистка: иначе каждое нажатие перезаписывало бы пароль.
            if (string.IsNullOrEmpty((string?)e.NewValue) && box.Password.Length > 0)
            {
                // This raises PasswordChanged, which writes back an empty Text. Password is now
                // empty, so the change stops there.
                box.Password = string.Empty;
            }
        }
    }
}
