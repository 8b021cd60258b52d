/*
 * A Grid that keeps a view for each page object ever shown, all in the same cell, and switches
 * between them by visibility instead of rebuilding them. Each view is an AdornerDecorator wrapping
 * a ContentPresenter, keyed by reference. Changing Page collapses the other views and shows the
 * page's view, creating it on first use. PrepareAsync builds a view ahead of time without showing
 * it. Remove of the current page is deferred until the next switch.
 */
namespace VelvoRix.App.Infrastructure;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

/// <summary>Кэширующий хост страниц: при переходе прежняя страница скрывается, но остаётся жива.</summary>
public sealed class PageDeck : Grid
{
    public static readonly DependencyProperty PageProperty = DependencyProperty.Register(nameof(Page), typeof(object), typeof(PageDeck), new PropertyMetadata(null, (d, e) => ((PageDeck)d).Show(e.NewValue)));

    public object? Page
    {
        get => GetValue(PageProperty);
        set => SetValue(PageProperty, value);
    }

    public FrameworkElement? Shown { get; private set; }
    /// <summary>
    /// Reference equality keeps pages that override Equals from sharing a view.
    /// </summary>
    readonly Dictionary<object, AdornerDecorator> _views = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Pages removed while current, waiting for the next switch to another page.
    /// </summary>
    readonly HashSet<object> _dropping = new(ReferenceEqualityComparer.Instance);

    void Show(object? page)
    {
        // A null Page leaves the last view showing.
        if (page is null) return;
        var to = ViewOf(page);
        foreach (var view in _views.Values)
            if (view != to && view.Visibility != Visibility.Collapsed) view.Visibility = Visibility.Collapsed;
        to.Visibility = Visibility.Visible;
        Shown = to;
        if (_dropping.Count > 0)
            foreach (var dropped in _dropping.Where(p => p != page).ToList()) { _dropping.Remove(dropped); Remove(dropped); }
    }

    AdornerDecorator ViewOf(object page)
    {
        if (_views.TryGetValue(page, out var view)) return view;
        // The AdornerDecorator gives each page its own adorner layer.
        view = new AdornerDecorator { Child = new ContentPresenter { Content = page } };
        _views[page] = view;
        Children.Add(view);
        return view;
    }

    public bool Has(object page) => _views.ContainsKey(page);

    public async Task PrepareAsync(object page)
    {
        if (_views.ContainsKey(page)) return;
        var view = ViewOf(page);
        // Hidden takes part in layout while Collapsed does not, so the page gets measured and
        // built; after a Loaded-priority pass it is collapsed unless it became the shown view
        // meanwhile.
        view.Visibility = Visibility.Hidden;                      // строить, но не показывать, ждать, пока пройдёт разметка
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Loaded);
        if (Shown != view) view.Visibility = Visibility.Collapsed;
    }

    public void Remove(object page)
    {
        // The check is reference equality on object.
        if (page == Page) { _dropping.Add(page); return; }        // текущую страницу убираем после перехода на другую
        if (!_views.Remove(page, out var view)) return;
        Children.Remove(view);
    }

    public void Forget()
    {
        foreach (var view in _views.Values) Children.Remove(view);
        _views.Clear();
        Shown = null;
        // Show builds a fresh view for the current page, since every view was dropped.
        Show(Page);                                               // текущая страница строится заново
    }
}
