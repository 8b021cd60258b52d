/*
 * Checks rules enforced inside AppDbContext, using separate contexts over one TestBase. A stale
 * save of a row changed or deleted elsewhere throws ConflictException and writes nothing. Remove
 * hides a row instead of erasing it, bumps its Version and logs it. On PostgreSQL a work
 * transaction that loses a concurrent update reports busy.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.Tests.Data;

/// <summary>Правила, которые соблюдает сам AppDbContext.</summary>
public sealed class ContextRulesTests
{
    /// <summary>
    /// Saves one client through its own context so later contexts all start from a stored row.
    /// </summary>
    private static async Task AddClientAsync(TestBase b)
    {
        await using var db = b.Open();
        db.Clients.Add(new Client { Name = "Иванов" });
        await db.SaveChangesAsync();
    }

    [Theory, InlineData(false), InlineData(true)]
    public async Task StaleEditOfARowChangedOrRemovedElsewhereIsAConflict(bool removed)
    {
        await using var b = await TestBase.Sqlite().MigrateAsync();
        await AddClientAsync(b);
        await using var mine = b.Open();
        // The client is loaded and tracked by mine before the other context changes it.
        var client = await mine.Clients.SingleAsync();

        await using (var other = b.Open())
        {
            if (removed)
                await other.Clients.ExecuteDeleteAsync();
            else
            {
                (await other.Clients.SingleAsync()).Phone = "+7 900 000-00-00";
                await other.SaveChangesAsync();
            }
        }

        client.Name = "Петров";
        var ex = await Assert.ThrowsAsync<ConflictException>(() => mine.SaveChangesAsync());
        // Deleted tells a removed row apart from a changed one.
        Assert.Equal(removed, ex.Deleted);
        await using var check = b.Open();
        // The stale name never reaches the base.
        Assert.DoesNotContain(await check.Clients.Select(c => c.Name).ToListAsync(), n => n == "Петров");
    }

    [Fact]
    public async Task RemovedRowStaysHiddenWithItsVersionBumpedAndLogged()
    {
        await using var b = await TestBase.Sqlite().MigrateAsync();
        await AddClientAsync(b);
        await using (var db = b.Open())
        {
            db.Clients.Remove(await db.Clients.SingleAsync());
            await db.SaveChangesAsync();
        }

        await using var check = b.Open();
        // The query filter hides the removed row, and IgnoreQueryFilters shows that it is still
        // stored.
        Assert.Empty(await check.Clients.ToListAsync());
        var row = await check.Clients.IgnoreQueryFilters().SingleAsync();
        // The row is marked deleted with a time and has Version 1.
        Assert.True(row.IsDeleted && row.DeletedAt != null && row.Version == 1);
        // The log holds exactly two entries, create then delete, in id order.
        Assert.Equal([AuditAction.Create, AuditAction.Delete], await check.AuditLog.OrderBy(e => e.Id).Select(e => e.Action).ToListAsync());
    }

    [PgFact]
    public async Task ConcurrentUpdateInAWorkTransactionOnPostgresIsBusy()
    {
        await using var b = await TestBase.Postgres().MigrateAsync();
        await AddClientAsync(b);
        await using var mine = b.Open();
        // The work transaction is opened before the read, so the other context's committed update
        // conflicts with it.
        await using var tx = await mine.BeginWorkAsync();
        var client = await mine.Clients.SingleAsync();

        await using (var other = b.Open())
        {
            (await other.Clients.SingleAsync()).Phone = "+7 900 000-00-00";
            await other.SaveChangesAsync();
        }

        client.Name = "Петров";
        var ex = await Assert.ThrowsAsync<ServiceException>(() => mine.SaveChangesAsync());
        // The serialization failure reaches the caller as a ServiceException with BusyMessage, and
        // IsSerializationFailure still recognizes it.
        Assert.Equal(AppDbContext.BusyMessage, ex.Message);
        Assert.True(AppDbContext.IsSerializationFailure(ex));
    }
}
