using System.Windows;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Где работает программа — на приёме или в кабинете; <see cref="AtReception"/> прячет элементы, которые в кабинете не показываются.
/// </summary>
public static class Place
{
    public static bool IsOffice { get; private set; }
    public static Visibility AtReception => IsOffice ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// No change notification is raised, so bindings that already read AtReception keep their old
    /// value.
    /// </summary>
    internal static void Set(bool office) => IsOffice = office;
}
