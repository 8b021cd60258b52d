namespace VelvoRix.Services.Messages;

/// <summary>Вид события ленты <c>/updates</c>, на которое бот отвечает.</summary>
public enum MaxUpdateKind
{
    /// <summary>Клиент нажал «Начать» (<c>bot_started</c>), возможно с меткой подписки.</summary>
    Started,

    /// <summary>Клиент остановил бота (<c>bot_stopped</c>).</summary>
    Stopped,

    /// <summary>Нажата кнопка под сообщением (<c>message_callback</c>).</summary>
    Callback,

    /// <summary>Клиент поделился телефоном.</summary>
    Contact,

    /// <summary>Клиент написал текст.</summary>
    Text,
}

/// <summary>Бот мастерской в MAX: то, что программа у него спрашивает и что через него шлёт.</summary>
public interface IMaxBot : IDisposable
{
    /// <summary>
    /// Returns the bot's own data for the key it was created with.
    /// </summary>
    Task<MaxBotInfo> MeAsync(CancellationToken cancel = default);

    Task<MaxUpdates> UpdatesAsync(long? marker, int timeoutSeconds, CancellationToken cancel = default);

    Task SendAsync(long userId, string text, IReadOnlyList<MaxButton>? buttons = null, CancellationToken cancel = default);

    /// <summary>
    /// callbackId comes from a Callback update; notification is the short reply to that press.
    /// </summary>
    Task AnswerAsync(string callbackId, string notification, CancellationToken cancel = default);
}

/// <summary>Откуда берётся бот по его ключу.</summary>
public interface IMaxBotFactory
{
    /// <summary>
    /// The returned bot is IDisposable; the caller owns it and disposes it.
    /// </summary>
    IMaxBot Create(string token);
}
