namespace VelvoRix.Services.Messages;

/// <summary>
/// Привязанный бот мессенджера: имя, <c>username</c> и «хвост» токена для проверки на экране.
/// </summary>
public sealed record MessengerBot(string Name, string? Username, string TokenTail)
{
    /// <summary>Ссылка на чат с ботом по <c>username</c>; если его нет — <c>null</c>.</summary>
    public string? Link => string.IsNullOrWhiteSpace(Username) ? null : "https://max.ru/" + Username;
}
