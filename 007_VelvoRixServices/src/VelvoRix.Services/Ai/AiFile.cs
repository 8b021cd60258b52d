namespace VelvoRix.Services.Ai;

/// <summary>
/// Один готовый файл скачивания: откуда брать на сервере, куда положить на этом компьютере,
/// сколько байт, сверка по SHA-256 и (если нужно) одна функция после переноса, например
/// распаковки.
/// </summary>
/// <param name="Unzip">
/// Необязательная обработка файла после переноса, например распаковка.
/// </param>
public sealed record AiFile(string Path, string Url, long Size, string Sha256,
    Func<string, string>? Unzip = null)
{
    /// <summary>Путь на зеркале: папка по началу SHA-256 и имя файла.</summary>
    public string MirrorPath => Sha256[..12] + "/" + System.IO.Path.GetFileName(Path);
}
