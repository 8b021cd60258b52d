using Velopack;

namespace VelvoRix.App.Infrastructure;

// Настройки обновления: источник, папка и канал.
public sealed record UpdateSettings(UpdateSourceKind Kind, string Folder, UpdateChannel Channel)
{
    // Папка канала на сайте обновлений: основной — main, проверочный — test.
    public string ChannelFolder => Channel == UpdateChannel.Test ? "test" : "main";

    // Человеческий вид для вопросов и сообщений пользователю.
    public string Where =>
        Kind == UpdateSourceKind.Web
            ? $"сайт обновлений, {(Channel == UpdateChannel.Test ? "проверочный" : "основной")} канал"
            : Folder ?? "";
}

// Найденное обновление вместе с менеджером, который его нашёл, и описанием источника.
public sealed record AvailableUpdate(UpdateInfo Info, UpdateManager Manager, string Where)
{
    public string Version => Info.TargetFullRelease.Version.ToString();

    // Что изменилось: записка выпуска, если она есть.
    public string? Notes =>
        string.IsNullOrWhiteSpace(Info.TargetFullRelease.NotesMarkdown)
            ? null
            : Info.TargetFullRelease.NotesMarkdown.Trim();
}
