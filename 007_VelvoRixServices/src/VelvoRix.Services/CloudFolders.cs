namespace VelvoRix.Services;

/// <summary>Папка облака на этом компьютере: копия кладётся сюда, а программа облака отправляет её в интернет.</summary>
public sealed record CloudFolder(string Name, string Path);

/// <summary>Облачные папки, которые нашлись на компьютере; российские облака — первыми.</summary>
public static class CloudFolders
{
    public static IReadOnlyList<CloudFolder> Find()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        (string Name, string? Path)[] known =
        [
            ("Яндекс Диск", System.IO.Path.Combine(home, "YandexDisk")),
            ("Облако Mail.ru", System.IO.Path.Combine(home, "Cloud Mail.Ru")),
            ("OneDrive", Environment.GetEnvironmentVariable("OneDrive")),
            ("Google Диск", System.IO.Path.Combine(home, "Google Drive")),
            ("Dropbox", System.IO.Path.Combine(home, "Dropbox")),
        ];
        // Entries with no path (the OneDrive variable unset) or no folder on disk are dropped. The
        // list keeps its order, so the Russian clouds stay first.
        return [.. known.Where(c => !string.IsNullOrWhiteSpace(c.Path) && Directory.Exists(c.Path))
            .Select(c => new CloudFolder(c.Name, c.Path!))];
    }

    /// <summary>Название облака, в папке которого лежит <paramref name="path"/>; не облако — <c>null</c>.</summary>
    public static string? NameOf(string? path, IEnumerable<CloudFolder> clouds) =>
        string.IsNullOrWhiteSpace(path)
            ? null
            : clouds.FirstOrDefault(c => path.StartsWith(c.Path, StringComparison.OrdinalIgnoreCase))?.Name;
}
