namespace VelvoRix.App.Infrastructure;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

/// <summary>Движение интерфейса: общие длительности и кривые. Если в Windows анимация выключена, всё встаёт на место сразу.</summary>
public static class Motion
{
    /// <summary>Анимация включена в Windows и видеокарта её тянет.</summary>
    public static bool On => SystemParameters.ClientAreaAnimation && RenderCapability.Tier > 0;

    public static Duration Ms(double milliseconds) => new(TimeSpan.FromMilliseconds(milliseconds));

    /// <summary>Быстрый переход: шторка меню, чип навигации.</summary>
    public static readonly Duration QuickDuration = Ms(180);
    /// <summary>
    /// Frozen so the shared instance can serve any number of animations without being copied.
    /// </summary>
    public static readonly IEasingFunction Quick = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });

    /// <summary>Пружина переключателя.</summary>
    public static readonly Duration SpringDuration = Ms(260);
    /// <summary>
    /// An amplitude of 0.3 gives a small overshoot before the switch settles.
    /// </summary>
    public static readonly IEasingFunction Spring = Frozen(new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.3 });

    /// <summary>Новая страница въезжает со стороны, куда шли по меню (-1 сверху, 1 снизу, 0 на месте).</summary>
    public static void Enter(UIElement page, int direction) => Arrive(page, direction, 16, vertical: true);

    /// <summary>Таблица съезжает вбок при шаге периода назад (-1) или вперёд (1).</summary>
    public static void Slide(UIElement? element, int direction) => Arrive(element, direction, 24, vertical: false);

    static void Arrive(UIElement? element, int direction, double distance, bool vertical)
    {
        // With animation off, nothing is touched and the element stays in place.
        if (element is null || !On) return;
        var shift = new TranslateTransform();
        // This replaces any RenderTransform the element already had.
        element.RenderTransform = shift;
        shift.BeginAnimation(vertical ? TranslateTransform.YProperty : TranslateTransform.XProperty,
            new DoubleAnimation(direction * distance, 0, QuickDuration) { EasingFunction = Quick });
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, QuickDuration));
    }

    static IEasingFunction Frozen(EasingFunctionBase easing)
    {
        easing.Freeze();
        return easing;
    }
}
