/*
 * Lets a Border paint a highlight "plate" under whichever item inside it is selected, and slide
 * that plate between items instead of redrawing it in place. Setting Host on a Border creates one
 * GlidePainter. The painter draws the Border's background as a brush with two rectangles: a
 * full-size track and the plate. It finds the selected item among ListBoxItems, TabItems and
 * buttons, then snaps or animates the plate to that item's bounds. Selector, Checked, Tag, size
 * and layout changes all trigger this. A static weak list of painters lets theme changes repaint
 * every live painter.
 */
namespace VelvoRix.App.Infrastructure;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>Шторка навигации: чип слайдит к выбранному пункту, а не мигает на нём.</summary>
public static class Glide
{
    /// <summary>
    /// Registered with Inherits, so a value set on a container is also read by its descendants.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty = DependencyProperty.RegisterAttached("IsOn", typeof(bool), typeof(Glide), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));
    /// <summary>
    /// Any value other than None on a Border makes OnHostChanged create that Border's painter.
    /// </summary>
    public static readonly DependencyProperty HostProperty = DependencyProperty.RegisterAttached("Host", typeof(GlideKind), typeof(Glide), new PropertyMetadata(GlideKind.None, OnHostChanged));
    /// <summary>
    /// Holds the painter on its host, which keeps the painter alive as long as the host and marks
    /// the host as already handled.
    /// </summary>
    static readonly DependencyProperty PainterProperty = DependencyProperty.RegisterAttached("Painter", typeof(GlidePainter), typeof(Glide));
    /// <summary>
    /// Weak references keep this static list from holding painters, and through them their hosts,
    /// in memory; dead entries are pruned on every add and every theme change.
    /// </summary>
    static readonly List<WeakReference<GlidePainter>> Painters = [];

    public static bool GetIsOn(DependencyObject element) => (bool)element.GetValue(IsOnProperty);
    public static void SetIsOn(DependencyObject element, bool value) => element.SetValue(IsOnProperty, value);
    public static GlideKind GetHost(DependencyObject element) => (GlideKind)element.GetValue(HostProperty);
    public static void SetHost(DependencyObject element, GlideKind value) => element.SetValue(HostProperty, value);

    /// <summary>
    /// Theme changes swap the resource brushes, so each live painter looks its brushes up again;
    /// stale entries are dropped first.
    /// </summary>
    static Glide() => AppTheme.Changed += () =>
    {
        Painters.RemoveAll(p => !p.TryGetTarget(out _));
        foreach (var weak in Painters)
        {
            if (weak.TryGetTarget(out var painter)) painter.Paint();
        }
    };

    static void OnHostChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only the first non-None Host on a Border creates a painter; later Host changes are
        // ignored, so the kind stays the first one set.
        if (d is not Border host || (GlideKind)e.NewValue == GlideKind.None || host.GetValue(PainterProperty) is not null) return;
        var painter = new GlidePainter(host, (GlideKind)e.NewValue);
        host.SetValue(PainterProperty, painter);
        AddPainter(painter);
    }

    static void AddPainter(GlidePainter painter)
    {
        Painters.RemoveAll(p => !p.TryGetTarget(out _));
        Painters.Add(new WeakReference<GlidePainter>(painter));
    }

    sealed class GlidePainter
    {
        /// <summary>
        /// Template part names tried in this order; the first one found in an item's template gives
        /// the plate its bounds and corner radius.
        /// </summary>
        static readonly string[] PartNames = ["Pill", "Part", "Row", "Plate", "Tab"];
        /// <summary>
        /// Tag raises no change event of its own, so this descriptor is used to observe Tag changes
        /// on plain buttons.
        /// </summary>
        static readonly DependencyPropertyDescriptor TagDescriptor = DependencyPropertyDescriptor.FromProperty(FrameworkElement.TagProperty, typeof(FrameworkElement));

        readonly Border _host;
        readonly GlideKind _kind;
        readonly RectangleGeometry _fillShape = new();
        readonly RectangleGeometry _plateShape = new();
        readonly GeometryDrawing _fill;
        readonly GeometryDrawing _plate;
        readonly DrawingBrush _brush;
        readonly List<FrameworkElement> _tagged = [];
        Selector? _selector;
        FrameworkElement? _chosen;
        Rect _target = Rect.Empty;
        /// <summary>
        /// True while a deferred Update is queued; it stops duplicate queueing and stops
        /// OnLayoutUpdated from snapping before that Update runs.
        /// </summary>
        bool _pending;

        public GlidePainter(Border host, GlideKind kind)
        {
            _host = host;
            _kind = kind;
            _fill = new GeometryDrawing { Geometry = _fillShape };
            _plate = new GeometryDrawing { Geometry = _plateShape };
            // With Stretch None and absolute Viewbox and Viewport equal to the host's size,
            // drawing coordinates match the host's own coordinates one to one; the 1×1 rectangles
            // hold only until Size runs.
            _brush = new DrawingBrush(new DrawingGroup { Children = { _fill, _plate } })
            {
                Stretch = Stretch.None,
                ViewboxUnits = BrushMappingMode.Absolute,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 1, 1),
                Viewport = new Rect(0, 0, 1, 1),
            };
            host.Loaded += OnLoaded;
            host.Unloaded += OnUnloaded;
            host.SizeChanged += (_, _) =>
            {
                Size();
                Later();
            };
            // Checked bubbles up from any toggle inside the host, so checking a RadioButton defers
            // an update.
            host.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler((_, _) => Later()));
            // If Host is set on an already loaded Border, Loaded will not fire for it, so the load
            // work runs now.
            if (host.IsLoaded) OnLoaded(host, new RoutedEventArgs());
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
            Paint();
            Size();
            _host.Background = _brush;
            // The selector is the host's templated parent if that is one, otherwise the nearest
            // visual ancestor; it stays null for hosts that hold only buttons.
            _selector = _host.TemplatedParent as Selector ?? Ancestor<Selector>(_host);
            if (_selector is not null) _selector.SelectionChanged += OnSelectionChanged;
            // Plain buttons report selection through Tag, so each one found at load time is
            // watched for Tag changes; toggles are covered by the Checked handler.
            foreach (var button in Descendants(_host).OfType<ButtonBase>().Where(b => b is not ToggleButton))
            {
                TagDescriptor.AddValueChanged(button, OnTagChanged);
                _tagged.Add(button);
            }
            // LayoutUpdated keeps the plate on its item when the item moves without any selection
            // change.
            _host.LayoutUpdated += OnLayoutUpdated;
            Update(false);
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _host.LayoutUpdated -= OnLayoutUpdated;
            if (_selector is not null) _selector.SelectionChanged -= OnSelectionChanged;
            _selector = null;
            foreach (var element in _tagged) TagDescriptor.RemoveValueChanged(element, OnTagChanged);
            _tagged.Clear();
        }

        void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles, so events from selectors nested inside the items are
            // ignored.
            if (e.OriginalSource != _selector) return;
            // Bounds are only read right away when the host's layout is valid and nothing is
            // queued; otherwise the update waits so it measures arranged positions.
            if (!_pending && _host.IsVisible && _host.IsMeasureValid && _host.IsArrangeValid) Update(animate: true);
            else Later();
        }

        void OnTagChanged(object? sender, EventArgs e) => Later();

        void OnLayoutUpdated(object? sender, EventArgs e)
        {
            // Compared against the stored target, not the plate's current animated rectangle, so a
            // running slide is left alone unless the item itself moved.
            if (_chosen is null || _pending || !_host.IsVisible) return;
            var rect = Bounds(_chosen);
            if (rect != _target) Move(rect, animate: false);
        }

        /// <summary>
        /// Coalesces requests into one queued Update at Loaded priority, which runs after pending
        /// layout work at higher priorities.
        /// </summary>
        void Later()
        {
            if (_pending) return;
            _pending = true;
            _host.Dispatcher.BeginInvoke(() =>
            {
                _pending = false;
                Update(animate: true);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }

        public void Paint()
        {
            // Pill paints a track across the whole host plus an "on" plate; other kinds leave the
            // fill brush null, so only the plate is drawn. A missing resource gives a null brush,
            // which draws nothing.
            if (_kind == GlideKind.Pill)
            {
                _fill.Brush = _host.TryFindResource("SegmentTrackBrush") as Brush;
                _plate.Brush = _host.TryFindResource("SegmentOnBrush") as Brush;
            }
            else
            {
                _plate.Brush = _host.TryFindResource("AccentSoftBrush") as Brush;
            }
        }

        void Size()
        {
            // The minimum of 1 keeps the viewbox non-degenerate before layout; a 0×0 host yields a
            // 1×1 rectangle.
            var bounds = new Rect(0, 0, Math.Max(1, _host.ActualWidth), Math.Max(1, _host.ActualHeight));
            _brush.Viewbox = bounds;
            _brush.Viewport = bounds;
            _fillShape.Rect = bounds;
        }

        void Update(bool animate)
        {
            var chosen = Chosen();
            var rect = chosen is null ? Rect.Empty : Bounds(chosen);
            // The plate slides only when the selected element changed, had a previous non-empty
            // target and has a non-empty new one; the first placement, for example, snaps because
            // _target starts Empty.
            var arrived = !ReferenceEquals(chosen, _chosen);
            _chosen = chosen;
            Move(rect, animate && arrived && !_target.IsEmpty && !rect.IsEmpty && Motion.On && _host.IsVisible);
        }

        void Move(Rect rect, bool animate)
        {
            _target = rect;
            if (rect.IsEmpty)
            {
                // Clearing the animation first matters, because an active animation would
                // otherwise keep overriding the local Rect.
                _plateShape.BeginAnimation(RectangleGeometry.RectProperty, null);
                _plateShape.Rect = Rect.Empty;
                return;
            }
            // The radius comes from the part's top-left corner when the part is a Border,
            // otherwise 12.
            var radius = CornerOf(_chosen);
            _plateShape.RadiusX = _plateShape.RadiusY = radius;
            if (!animate)
            {
                _plateShape.BeginAnimation(RectangleGeometry.RectProperty, null);
                _plateShape.Rect = rect;
                return;
            }
            // Reading Rect during a slide gives the current animated value, so a new slide starts
            // from where the plate is now rather than jumping.
            var from = _plateShape.Rect;
            _plateShape.BeginAnimation(RectangleGeometry.RectProperty, new RectAnimation(from, rect, Motion.QuickDuration) { EasingFunction = Motion.Quick });
        }

        FrameworkElement? Chosen()
        {
            foreach (var element in Candidates(_host))
            {
                // Buttons count as selected when Tag is the bool true or the string "on" or
                // "True".
                var selected = element switch
                {
                    ListBoxItem item => item.IsSelected,
                    TabItem tab => tab.IsSelected,
                    RadioButton radio => radio.IsChecked == true,
                    ButtonBase button => button.Tag is bool flag ? flag : button.Tag as string is "on" or "True",
                    _ => false };
                // The first visible selected candidate in breadth-first order wins.
                if (selected && element.IsVisible) return element;
            }
            return null;
        }

        /// <summary>
        /// Breadth-first over the visual tree that yields items but does not descend into them, so
        /// buttons nested inside an item are never candidates.
        /// </summary>
        static IEnumerable<FrameworkElement> Candidates(DependencyObject root)
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                {
                    var child = VisualTreeHelper.GetChild(node, i);
                    if (child is ListBoxItem or TabItem or ButtonBase) yield return (FrameworkElement)child;
                    else queue.Enqueue(child);
                }
            }
        }

        /// <summary>
        /// Depth-first over all visual descendants, including those inside buttons.
        /// </summary>
        static IEnumerable<DependencyObject> Descendants(DependencyObject root)
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                yield return child;
                foreach (var grand in Descendants(child)) yield return grand;
            }
        }

        Rect Bounds(FrameworkElement chosen)
        {
            var target = Part(chosen) ?? chosen;
            // A hidden part, or one not under the host, gives Empty, which hides the plate.
            if (!target.IsVisible || !_host.IsAncestorOf(target)) return Rect.Empty;
            // The part's RenderSize rectangle mapped into host coordinates, the same space the
            // brush uses after Size.
            return target.TransformToAncestor(_host).TransformBounds(new Rect(target.RenderSize));
        }

        double CornerOf(FrameworkElement? chosen) => chosen is not null && Part(chosen) is Border border ? border.CornerRadius.TopLeft : 12;

        static FrameworkElement? Part(FrameworkElement chosen)
        {
            // Parts are looked up by name in the control's template, scoped to the control;
            // non-Controls and template-less controls yield null.
            if (chosen is not Control { Template: { } template } control) return null;
            foreach (var name in PartNames) if (template.FindName(name, control) is FrameworkElement part) return part;
            return null;
        }

        static T? Ancestor<T>(DependencyObject element) where T : DependencyObject
        {
            for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
                if (parent is T match) return match;
            return null;
        }
    }
}
