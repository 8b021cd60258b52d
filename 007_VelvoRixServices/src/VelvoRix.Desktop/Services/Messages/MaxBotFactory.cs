namespace VelvoRix.Services.Messages;

/// <summary>Фабрика MAX-бота по умолчанию — создаёт <see cref="MaxBotClient"/>.</summary>
public sealed class MaxBotFactory : IMaxBotFactory
{
    public IMaxBot Create(string token) => new MaxBotClient(token);
}
