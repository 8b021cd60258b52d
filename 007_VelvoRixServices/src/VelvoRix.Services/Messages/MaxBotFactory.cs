namespace VelvoRix.Services.Messages;

/// <summary>Фабрика MAX-бота по умолчанию — создаёт <see cref="MaxBotClient"/>; адрес API — MAX, если не задан другой.</summary>
public sealed class MaxBotFactory(string? address = null) : IMaxBotFactory
{
    /// <summary>
    /// A new client on every call; nothing is cached here.
    /// </summary>
    public IMaxBot Create(string token) => new MaxBotClient(token, address);
}
