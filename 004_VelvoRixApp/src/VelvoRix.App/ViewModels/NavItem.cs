using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>Раздел навигации: название, группа, глиф, соответствующий ViewModel.</summary>
public sealed partial class NavItem : ObservableObject
{
    [ObservableProperty] private string title;

    private object? _page;

    public NavItem(string title, string group, string glyph, Func<object> createPage)
    {
        // The field is written directly, so construction raises no change notification.
        this.title = title;
        Group = group;
        Glyph = glyph;
        CreatePage = createPage;
    }

    public string Group { get; }
    public string Glyph { get; }

    /// <summary>Фабрика: страницу собирают при первом обращении.</summary>
    public Func<object> CreatePage { get; }
    public object Page
    {
        get
        {
            if (_page is null)
            {
                _page = CreatePage();
                // Когда страница собрана — такой и считать: переход за полночь не должен
                // увести уже состоявшуюся сборку.
                MadeOn = Today?.Invoke() ?? DateTime.Today;
            }

            return _page;
        }
    }

    /// <summary>Сборка, если страницу уже собирали; страницу, которую ещё ни разу не открывали,
    /// не собирают.</summary>
    public object? Made => _page;

    /// <summary>День, когда страницу собрали.</summary>
    public DateTime MadeOn { get; private set; }

    /// <summary>Источник сегодняшнего дня; null — системные часы.</summary>
    internal Func<DateTime>? Today { get; set; }

    /// <summary>Если страницу собрали в другой день (и это не раздел заказов) — забыть её,
    /// чтобы при следующем обращении собрать заново, и вернуть старую; иначе null.</summary>
    public object? Renew()
    {
        // A page is dropped only if it was built, isn't the orders section, and was built on a
        // different day than today.
        if (_page is null || IsOrder || MadeOn == (Today?.Invoke() ?? DateTime.Today))
            return null;

        var page = _page;
        // The old page goes back to the caller; the next Page access builds a fresh one and
        // records a new MadeOn.
        _page = null;
        // Ready belonged to the dropped page, so the rebuilt one has to be marked ready again.
        Ready = false;
        return page;
    }

    /// <summary>Страница готова к показу; сбрасывается, когда страницу забывают.</summary>
    public bool Ready { get; set; }

    [ObservableProperty] private int count;

    /// <summary>Раздел заказов: его страницу при смене дня не пересобирают.</summary>
    public bool IsOrder { get; init; }

    [ObservableProperty] private bool marked;

    public NavItem? ReturnTo { get; init; }

    public override string ToString() => Title;
}
