using System.Text.RegularExpressions;

namespace VelvoRix.Services.Errors;

/// <summary>
/// Убирает из текста ошибки личные сведения, прежде чем он покинет машину: пароль в подключении к базе,
/// сетевой путь, имя пользователя Windows в пути к его папке.
/// </summary>
public static partial class ErrorScrubber
{
    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Group 1 keeps the "Password=" or "Pwd=" part; only the value becomes ***.
        var clean = Password().Replace(text, m => m.Groups[1].Value + "***");
        clean = NetworkPath().Replace(clean, @"\\***");
        // Only the user-name folder after Users\ or Documents and Settings\ is hidden; the rest of
        // the path stays.
        return UserFolder().Replace(clean, m => m.Groups[1].Value + "***");
    }

    /// <summary>
    /// Quoted values may contain doubled quotes, hence the repeated quoted group.
    /// </summary>
    [GeneratedRegex(@"((?:Password|Pwd)\s*=\s*)(?:(?:""[^""]*"")+|(?:'[^']*')+|[^;""'\s]*)", RegexOptions.IgnoreCase)]
    private static partial Regex Password();

    [GeneratedRegex(@"\\\\[^\\\s""']+")]
    private static partial Regex NetworkPath();

    [GeneratedRegex(@"([A-Za-z]:\\(?:Users|Documents and Settings)\\)[^\\\s""']+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();
}
