namespace VelvoRix.Services.Errors;

/// <summary>Откуда пришла ошибка: экран, фоновая работа, крах или невозможность начать.</summary>
public static class ErrorKinds
{
    /// <summary>
    /// These strings go into Kind; any other value becomes Ui when From builds a report.
    /// </summary>
    public const string Ui = "ui";

    public const string Background = "background";

    public const string Crash = "crash";

    public const string Startup = "startup";

    /// <summary>Все допустимые виды; чужой вид при сборке отчёта заменяется на <see cref="Ui"/>.</summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string> { Ui, Background, Crash, Startup };
}
