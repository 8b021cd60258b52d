/*
 * Tests tire storage: accepting a set with its size normalized, issuing it back, refusing a bad
 * size or a taken place, and counting overdue storage steps.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Tires;

namespace VelvoRix.Tests.Money;

public sealed class TireStorageTests
{
    /// <summary>
    /// Builds a set of four studded winter tires priced at 250000, in which only the client, size
    /// and place vary.
    /// </summary>
    private static TireStorageData Set(int clientId, string size, string place) => new(0, clientId, null, 4, false,
        "Nokian Tyres", "Hakkapeliitta 10", size, TireSeason.WinterStudded, "8", "", false, false, false, place, "")
        { Price = 250000 };

    [Fact]
    public async Task Tyres_accepted_for_storage_are_issued_back_and_the_storage_closes()
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        var tires = shop.Get<TireStorageService>();

        var stored = await tires.AcceptAsync(Set(shop.ClientId, "205 55 16", "А-1-01"));
        // The typed size is normalized to the slash and R form, and the rim diameter is taken from
        // it.
        Assert.Equal(("205/55 R16", 16, TireState.Active), (stored.Size, stored.Diameter, (await tires.GetAsync(stored.Id)).State));
        Assert.NotNull(stored.WorkOrderId);

        await tires.IssueAsync(stored.Id, null);

        Assert.Equal(TireState.Issued, (await tires.GetAsync(stored.Id)).State);
        // The list without a state shows no issued sets.
        Assert.Empty(await tires.ListAsync());
        Assert.Equal(stored.Id, Assert.Single(await tires.ListAsync(TireState.Issued)).Storage.Id);
    }

    [Theory]
    [InlineData("215/60", "Не понятен размер")]
    [InlineData("205/55 R16", "занято комплектом")]
    public async Task Acceptance_refuses_an_unknown_size_or_a_taken_place(string size, string refusal)
    {
        await using var shop = await Shop.OpenAsync(kkt: false);
        var tires = shop.Get<TireStorageService>();
        await tires.AcceptAsync(Set(shop.ClientId, "195/65 R15", "Б-2-03"));

        // Both cases reuse the place taken by the first set. For the unknown size, the refusal is
        // about the size.
        var ex = await Assert.ThrowsAsync<ServiceException>(() => tires.AcceptAsync(Set(shop.ClientId, size, "Б-2-03")));
        Assert.Contains(refusal, ex.Message);
    }

    [Theory]
    [InlineData(TireOverdueStep.Day, "2026-03-31", "2026-04-10", 10)]
    [InlineData(TireOverdueStep.Week, "2026-03-31", "2026-04-10", 2)]
    [InlineData(TireOverdueStep.Month, "2026-03-31", "2026-05-01", 2)]
    [InlineData(TireOverdueStep.Month, "2026-03-31", "2026-03-31", 0)]
    public void Overdue_counts_started_steps(TireOverdueStep step, string until, string today, int steps) =>
        Assert.Equal(steps, TireStorageService.OverdueSteps(step, DateTime.Parse(until), DateTime.Parse(today)));
}
