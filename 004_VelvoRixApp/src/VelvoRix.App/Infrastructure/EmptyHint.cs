using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// A gray hint in the middle of an empty list. It stays until there are items.
/// </summary>
public static class EmptyHint
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(EmptyHint),
            new PropertyMetadata(null, OnTextChanged));

    private static readonly DependencyProperty AdornerProperty =
        DependencyProperty.RegisterAttached("Adorner", typeof(HintAdorner), typeof(EmptyHint));

    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(EmptyHint),
            new PropertyMetadata(false));

    /// <summary>How long a list must stay empty before the hint appears.</summary>
    private static readonly TimeSpan Wait = TimeSpan.FromMilliseconds(300);

    private static readonly DependencyProperty WaitProperty =
        DependencyProperty.RegisterAttached("Wait", typeof(DispatcherTimer), typeof(EmptyHint));

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);
    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not System.Windows.Controls.ItemsControl list)
            return;
        if (!(bool)list.GetValue(HookedProperty))
        {
            list.SetValue(HookedProperty, true);
            ((System.Collections.Specialized.INotifyCollectionChanged)list.Items).CollectionChanged += (_, _) => Update(list);
            list.Loaded += (_, _) => Update(list);
            list.IsVisibleChanged += (_, _) => Update(list);
            list.Unloaded += (_, _) =>
            {
                (list.GetValue(WaitProperty) as DispatcherTimer)?.Stop();
                list.ClearValue(WaitProperty);
                if (list.GetValue(AdornerProperty) is HintAdorner h &&
                    h.Parent is AdornerLayer l)
                    l.Remove(h);
                list.SetValue(AdornerProperty, null);
            };
        }
        if (list.IsLoaded)
            Update(list);
    }

    private static void Update(System.Windows.Controls.ItemsControl list) =>
        Update(list, waited: false);

    private static void Update(System.Windows.Controls.ItemsControl list, bool waited)
    {
        var layer = AdornerLayer.GetAdornerLayer(list);
        if (layer is null)
            return;

        // A newly opened page loads before it is shown, and the pages of the
        // deck share one window: when the list is rendered inside a page that
        // is open but not in front, the hint would appear over the neighbour.
        if (!list.IsVisible && InHiddenPage(list))
            return;

        var adorner = list.GetValue(AdornerProperty) as HintAdorner;
        var show = list.IsVisible && list.Items.Count == 0 && !string.IsNullOrEmpty(GetText(list));

        // A list emptied only for an instant -- a refetch, or a filter that
        // has not come back yet -- does not look empty: the hint would flash.
        if (show && adorner is null && !waited)
        {
            if (list.GetValue(WaitProperty) is null)
            {
                var timer = new DispatcherTimer(DispatcherPriority.Background, list.Dispatcher) { Interval = Wait };
                timer.Tick += (_, _) =>
                {
                    timer.Stop();
                    list.ClearValue(WaitProperty);
                    Update(list, waited: true);
                };
                list.SetValue(WaitProperty, timer);
                timer.Start();
            }
            return;
        }
        if (!show && list.GetValue(WaitProperty) is DispatcherTimer pending)
        {
            pending.Stop();
            list.ClearValue(WaitProperty);
        }

        if (show && adorner is null)
        {
            adorner = new HintAdorner(list, GetText(list));
            layer.Add(adorner);
            list.SetValue(AdornerProperty, adorner);
        }
        else if (!show && adorner is not null)
        {
            layer.Remove(adorner);
            list.SetValue(AdornerProperty, null);
        }
        else if (adorner is not null)
        {
            adorner.Text = GetText(list);
        }
    }

    private static bool InHiddenPage(DependencyObject element)
    {
        for (DependencyObject? d = element; d is not null; d = VisualTreeHelper.GetParent(d))
        {
            if (d is AdornerDecorator { Parent: PageDeck } ad)
                return ad.Visibility != Visibility.Visible;
        }
        return false;
    }

    private sealed class HintAdorner : Adorner
    {
        private string _text;

        public HintAdorner(UIElement element, string text) : base(element)
        {
            _text = text;
        }

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                InvalidateVisual();
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = AdornedElement.RenderSize;
            var text = new FormattedText(
                _text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(TextElement.GetFontFamily(AdornedElement), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                15,
                ((AdornedElement as FrameworkElement)?.TryFindResource("MutedTextBrush") as Brush) ?? Brushes.Gray,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            {
                MaxTextWidth = Math.Max(50, Math.Min(520, size.Width - 40)),
                TextAlignment = TextAlignment.Center,
            };

            // Center in the list; long text is clipped below the middle, never
            // under the top edge where the column headers live.
            double top = Math.Min(size.Height / 2 - text.Height / 2, 90);
            drawingContext.DrawText(text, new Point((size.Width - text.MaxTextWidth) / 2, Math.Max(40, top)));
        }
    }
}
