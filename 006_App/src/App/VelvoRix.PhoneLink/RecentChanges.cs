using System.Collections.Concurrent;
using VelvoRix.Data;
using VelvoRix.Phone.Contracts;
using VelvoRix.Services.Sip;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.PhoneLink;

/// <summary>
/// The set of recently-applied changes: a repeat of a change inside the window gets the first
/// one's answer straight back instead of running again. Window-bounded, so a change made again
/// later is still applied — and a failed change is forgotten, so its retry runs again.
/// </summary>
internal sealed class RecentChanges
{

    private readonly TimeSpan _keep;
    private readonly ConcurrentDictionary<string, Entry> _done = new(StringComparer.Ordinal);
    private readonly Func<DateTime> _now;

    public RecentChanges(TimeSpan keep, Func<DateTime>? now = null)
    {
        _keep = keep;
        _now = now ?? (() => DateTime.UtcNow);
    }

    /// <summary>How many changes are currently remembered.</summary>
    internal int Count => _done.Count;

    /// <summary>
    /// Runs <paramref name="change"/> unless the same change just ran — then yields that answer.
    /// A null key disables the window entirely: every change runs.
    /// Two repeats landing at once share one run, not two — the first to the dictionary starts it and
    /// the rest wait on its answer.
    /// </summary>
    public async Task<IResult> RunAsync(string? key, Func<Task<IResult>> change)
    {
        if (key is null) return await change();

        var now = _now();
        // Expired entries are swept on every keyed call. Expiry is strictly greater: with keep at
        // 5 minutes, an entry from 10:00 still answers at 10:05.
        foreach (var (old, entry) in _done)
            if (now - entry.At > _keep) _done.TryRemove(old, out _);

        // The Lazy keeps the change from starting until Value is read, so if racing callers each
        // build an Entry, only the stored one runs.
        var kept = _done.GetOrAdd(key, _ => new Entry(now,
            new Lazy<Task<IResult>>(change, LazyThreadSafetyMode.ExecutionAndPublication)));

        // The removal below matches key and entry together, so it never drops a newer entry under
        // the same key.
        try
        {
            return await kept.Answer.Value;
        }
        catch
        {
            // Not "applied": the next repeat has to run the change again.
            _done.TryRemove(new KeyValuePair<string, Entry>(key, kept));
            throw;
        }
    }

    private sealed record Entry(DateTime At, Lazy<Task<IResult>> Answer);
}
