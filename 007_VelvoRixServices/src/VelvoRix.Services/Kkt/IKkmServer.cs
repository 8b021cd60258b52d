using System.Text.Json.Nodes;

namespace VelvoRix.Services.Kkt;

// KkmServer — программа на компьютере с кассой, через которую работают касса и терминал.

public interface IKkmServer
{
    /// <summary>Выполняет команду KkmServer по адресу подключения; ответа «выполняется» дожидается сам.</summary>
    Task<KkmAnswer> ExecuteAsync(KkmConnection connection, JsonObject command, CancellationToken ct = default);
}
