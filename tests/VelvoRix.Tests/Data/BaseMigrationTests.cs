/*
 * Runs one check on both providers. A fresh TestBase is migrated and must show no pending
 * migrations and no model changes. It then stores a work order with a client, a job and a part,
 * and a second context reads it back with its audit entry. The PostgreSQL half runs only under
 * PgFact.
 */
using Microsoft.EntityFrameworkCore;
using VelvoRix.Data.Entities;

namespace VelvoRix.Tests.Data;

/// <summary>Новая база поднимается миграциями своего провайдера и держит модель.</summary>
public sealed class BaseMigrationTests
{
    [Fact]
    public async Task NewSqliteBaseMigratesAndHoldsAnOrder()
    {
        await using var b = TestBase.Sqlite();
        await MigratesAndHoldsAnOrder(b);
    }

    [PgFact]
    public async Task NewPostgresBaseMigratesAndHoldsAnOrder()
    {
        await using var b = TestBase.Postgres();
        await MigratesAndHoldsAnOrder(b);
    }

    private static async Task MigratesAndHoldsAnOrder(TestBase b)
    {
        await b.MigrateAsync();
        await using (var db = b.Open())
        {
            Assert.Empty(await db.Database.GetPendingMigrationsAsync());
            // HasPendingModelChanges is false only while the migrations match the current model,
            // so a model edit without a migration fails here.
            Assert.False(db.Database.HasPendingModelChanges());
            // The client, product and unit are new objects, so one SaveChanges inserts the whole
            // graph.
            db.WorkOrders.Add(new WorkOrder
            {
                Date = new DateTime(2026, 11, 5, 10, 30, 0),
                Client = new Client { Name = "Иванов Пётр" },
                Status = WorkOrderStatus.New,
                Works = [new WorkOrderWork { Name = "Замена масла", Price = 150000 }],
                Parts = [new WorkOrderPart { Product = new Product { Name = "Масло 5W-30", Unit = new Unit { Name = "л" } }, Quantity = 4000, Price = 90000, MarkingCodes = "0104600000000001" }],
            });
            await db.SaveChangesAsync();
        }

        // A new context makes the values come from the base rather than from entities tracked by
        // the first one.
        await using (var db = b.Open())
        {
            var order = await db.WorkOrders.Include(o => o.Client).Include(o => o.Works).Include(o => o.Parts).ThenInclude(p => p.Product).SingleAsync();
            Assert.Equal(("Иванов Пётр", WorkOrderStatus.New), (order.Client.Name, order.Status));
            Assert.Equal(("Замена масла", 150000L), (order.Works.Single().Name, order.Works.Single().Price));
            var part = order.Parts.Single();
            Assert.Equal(("Масло 5W-30", 4000L, "0104600000000001"), (part.Product.Name, part.Quantity, part.MarkingCodes));
            // Saving the order also writes an audit row with the order's entity type, done by the
            // context itself.
            Assert.Contains(await db.AuditLog.Select(e => e.EntityType).ToListAsync(), t => t == "Заказ-наряд");
        }
    }
}
