namespace VelvoRix.Services.Ai;

/// <summary>Состав Каталога: что ИИ-часть может поставить.</summary>
/// <param name="Outputs">Выходы набора — по ним узнают, поставлен он или нет.</param>
public sealed record AiSet(string Id, int Version, string Name, string Summary,
    IReadOnlyList<AiFile> Files, IReadOnlyList<string> Outputs)
{
    /// <summary>
    /// Counts archives as downloaded, not unpacked. Language gives 2765680353 bytes.
    /// </summary>
    public long DownloadSize => Files.Sum(f => f.Size);
}
