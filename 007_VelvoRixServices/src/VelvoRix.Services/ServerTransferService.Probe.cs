using System.Net.Sockets;
using VelvoRix.Data;
using VelvoRix.Data.Postgres;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace VelvoRix.Services;

public sealed partial class ServerTransferService
{
    /// <summary>
    /// Подключается к серверу и смотрит, есть ли на нём база программы. Нет связи, неверный пароль —
    /// <see cref="ServiceException"/> с объяснением (причина — во вложенном исключении).
    /// </summary>
    public static async Task<ServerBaseInfo> ProbeAsync(ServerConnection server)
    {
        try
        {
            await using var db = ServerBase(server);
            // No applied migrations means the server holds no program base, so the result has no
            // organization and zero work orders.
            if (!(await db.Database.GetAppliedMigrationsAsync()).Any())
                return new ServerBaseInfo(false, null, 0);
            var organization = await db.Organizations.Select(o => o.Name).FirstOrDefaultAsync();
            // Every work order is counted, including rows the context's query filters would hide.
            return new ServerBaseInfo(true, organization, await db.WorkOrders.IgnoreQueryFilters().CountAsync());
        }
        catch (Exception ex) when (ex is NpgsqlException or SocketException or TimeoutException or InvalidOperationException)
        {
            throw new ServiceException(Explain(ex, server), ex);
        }
    }
}
