using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Ai;

namespace VelvoRix.App.ViewModels;

public partial class WorkOrderEditorViewModel : DocumentViewModel
{
    /// <summary>
    /// Builds the work suggestions for the search text: remembered picks, word matches,
    /// an offered name, smart matches and, last, the typed text itself as a new work.
    /// </summary>
    private async Task RefineWorkQueryAsync(string value, List<VelvoRix.Data.Entities.Work> byWords, bool piece)
    {
        // Stay empty when the smart service throws, so the words alone still give suggestions.
        IReadOnlyList<string> meanings = Array.Empty<string>();
        IReadOnlyList<SmartHit> hits = Array.Empty<SmartHit>();
        try
        {
            meanings = await _s.Smart.MeaningsAsync(value);

            if (_s.Smart.IsReady)
            {
                // The whole catalog is searched, not only the works already offered.
                hits = await _s.Smart.FindAsync("work", value,
                    _catalog.Select(w => (w.Id, w.Name)).ToList(), 5);
            }
        }
        catch (ServiceException)
        {
        }

        // The search text may change during each await; a result for an older text is dropped.
        if (value != WorkSearch) return;

        var works = _catalog.ToDictionary(w => w.Id);

        // Works the user already chose for such a query before.
        var remembered = hits.Where(h => h.Remembered && works.ContainsKey(h.Id)).Select(h => works[h.Id]).ToList();

        // Smart matches that neither the words nor the memory already offer.
        var forDone = hits.Where(h => !h.Remembered && works.ContainsKey(h.Id)).Select(h => works[h.Id])
            .Where(w => !byWords.Contains(w) && !remembered.Contains(w)).ToList();

        var offer = SmartSearchService.OfferName(value, meanings);
        // Smart matches covering the offered name move to the front; the sort keeps the order
        // within each group.
        if (meanings.Count > 0) forDone = [.. forDone.OrderByDescending(w => SmartSearchService.Covers(w.Name, offer))];
        var any = remembered.Concat(byWords).Concat(forDone).ToList();

        bool found = meanings.Count > 0
            ? any.Any(w => SmartSearchService.Covers(w.Name, offer)) || await IsOneOfAsync(offer, any)
            : byWords.Count > 0 || forDone.Count > 0;

        if (value != WorkSearch) return;

        // The offer is shaped by whether a fitting work was found and the query is not a piece.
        var proposal = SmartSearchService.MeantOffer(value, meanings, found && !piece);

        string? named = null;
        if (meanings.Count == 0 && !SmartSearchService.NamesAWork(value))
            named = await WorkNameAsync(value);

        if (named is not null
            && !any.Any(w => SmartSearchService.Covers(w.Name, named))
            && !await IsOneOfAsync(named, any))
            proposal = named;

        if (value != WorkSearch) return;

        // Order: remembered, word matches, offered name, smart matches, and last the typed text as
        // a new work. The typed text is preferred only when it names a work and nothing came from
        // words or memory.
        WorkSuggestions = [.. remembered.Select(w => new WorkPick(w, !byWords.Contains(w))),
            .. byWords.Where(w => !remembered.Contains(w)).Select(w => new WorkPick(w, false)),
            .. proposal is null ? [] : new[] { new WorkPick(null, true, proposal) },
            .. forDone.Select(w => new WorkPick(w, true)),
            new WorkPick(null, false, SmartSearchService.OfferName(value, [])) { IsPreferred = SmartSearchService.NamesAWork(value) && byWords.Count == 0 && remembered.Count == 0 }];
    }
}
