/*
 * Builds a tiny search model from the listed words and ranks three works for a typed phrase. It
 * then remembers a choice for that phrase and checks that the choice comes first, flagged as
 * remembered.
 */
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Services.Ai;

namespace VelvoRix.Tests.Ai;

/// <summary>Умный поиск работ: по смыслу фразы, и выбранное раньше для той же фразы — первым.</summary>
public sealed class SmartSearchTests
{
    [Fact]
    public async Task RanksTheWorksForATypedPhraseAndPutsTheRememberedChoiceFirst()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        TinyModels.InstallBase(dir, "замена", "масла", "двигателя", "тормозных", "колодок", "шиномонтаж", "колёс");
        await using var services = await TinyModels.ServicesAsync(dir);
        var search = services.GetRequiredService<SmartSearchService>();
        (int, string)[] works = [(1, "Замена тормозных колодок"), (2, "Замена масла двигателя"), (3, "Шиномонтаж колёс")];

        // Work 2 holds both words of the phrase. Work 1 shares only «замена» and is expected not
        // to be found.
        var found = await search.FindAsync(SmartSearchService.Works, "замена масла", works);
        Assert.Equal([2], found.Select(h => h.Id));

        // The choice is remembered with a capital letter but looked up in lower case, yet it still
        // matches.
        await search.RememberAsync(SmartSearchService.Works, "Замена масла", 1);
        found = await search.FindAsync(SmartSearchService.Works, "замена масла", works);
        Assert.Equal([(1, true), (2, false)], found.Select(h => (h.Id, h.Remembered)));
    }
}
