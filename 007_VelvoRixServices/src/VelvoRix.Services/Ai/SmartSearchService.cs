/*
 * Ranks a caller's list of (id, name) items against free text by embedding both with a local text
 * embedder and comparing dot products, and puts items picked before for the same normalized query
 * above the rest. FindAsync reads active client phrases and stored SearchChoices from the
 * database, then on a worker thread gets the lazily built embedder and the cached vectors for the
 * item names. The embedder is created under a lock, which also decides whether the model file's
 * SHA-256 matches the catalog ("tuned"), picks the index file name and loads saved vectors. A
 * tuned model scores names together with bank phrases, earlier picks and taught queries; an
 * untuned one scores a query widened by phrase meanings. Vectors are kept in a concurrent
 * dictionary keyed by prefix plus text and written to an index file after new ones are computed,
 * and Release or UpgradeAsync drops all of it so the next call starts from the files again.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Ai;

/// <summary>
/// The smart search. It searches by what a thing is meant to do, not by the letters in it: every name is turned into a
/// list of numbers, and the lists of a query and of a name that means what the query means lie next to each other.
///
/// The phrases the shop speaks widen a query before it is searched, and the choices the shop made before come first.
/// Every vector is computed once and kept in an index file beside the model. The search itself runs on this computer.
/// </summary>
public sealed partial class SmartSearchService
{
    private readonly AiModelStore _store;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IClock _clock;

    public SmartSearchService(AiModelStore store, IDbContextFactory<AppDbContext> dbFactory, IClock clock)
    {
        _store = store;
        _dbFactory = dbFactory;
        _clock = clock;
    }

    /// <summary>
    /// Every public search entry checks this first and returns an empty list, false, null or a
    /// completed task while the base set is not installed.
    /// </summary>
    public bool IsReady => _store.IsInstalled(AiCatalog.Base);

    /// <summary>The kinds a choice can be remembered under. A work and the same word for a part never meet.</summary>
    public const string Works = "work";

    /// <summary>See <see cref="Works"/>.</summary>
    public const string Products = "product";

    /// <summary>The line below which a name is not an answer.</summary>
    public const float MinScore = 0.33f;

    /// <summary>The furthest behind the best match a list reaches.</summary>
    public const float MaxBehindBest = 0.15f;

    /// <summary>The same two lines on a tuned install.</summary>
    public const float TunedMinScore = 0.40f;

    /// <summary>See <see cref="TunedMinScore"/>.</summary>
    public const float TunedMaxBehindBest = 0.20f;

    /// <summary>How much a phrase of the bank counts against the name it belongs to.</summary>
    public const float BankWeight = 0.8f;

    /// <summary>How much a query chosen for a name before counts against that name.</summary>
    public const float ChoiceWeight = 0.9f;

    /// <summary>How much a taught query counts against the name it was taught for.</summary>
    public const float TaughtWeight = 0.7f;

    /// <summary>How close a bank name has to be to a name for its phrases to go with it.</summary>
    public const float BankMinName = 0.8f;

    /// <summary>The most bank names one name borrows from, and the most phrases it borrows.</summary>
    private const int BankNames = 12;

    /// <summary>
    /// The cap is taken after de-duplicating by Key, so a name borrows at most 40 distinct
    /// normalized phrases even when its 12 bank names hold more.
    /// </summary>
    private const int BankPhrases = 40;

    /// <summary>
    /// Serializes creating the embedder, setting _tuned and _indexName, loading and saving the
    /// index, and Release; the two concurrent dictionaries are read outside it.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Keys are the prefix plus the trimmed text, so the same text embedded as a "search_document:
    /// " and as a "search_query: " is held as two separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, float[]> _vectors = new();
    /// <summary>
    /// Memoizes BankOf per item name, so the bank is scanned for a name once until Release clears
    /// it.
    /// </summary>
    private readonly ConcurrentDictionary<string, string[]> _bankOf = new();
    private TextEmbedder? _embedder;
    /// <summary>
    /// Makes LoadIndex read the file once per embedder; Release resets it so a reopened model reads
    /// its own index.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Counts vectors computed since the last successful write; SaveIndex does nothing while it is
    /// zero and sets it back to zero after writing.
    /// </summary>
    private int _unsaved;
    /// <summary>
    /// Set in Embedder when the model file's hash equals the catalog entry; it picks the scoring
    /// path in FindAsync, gates IsOneOfAsync and WorkNameAsync, and decides whether shipped bank
    /// vectors are loaded.
    /// </summary>
    private bool _tuned;

    /// <summary>The vectors that came with the model and are not written to the index.</summary>
    private readonly HashSet<string> _ready = [];
    /// <summary>
    /// Stays at this name for an untuned model; a tuned one gets a name carrying the first 12 hex
    /// characters of its hash, so vectors from a different model file never land in the same index.
    /// </summary>
    private string _indexName = "names-v1.bin";

    /// <summary>What a work name has to say of the query's own meaning to be offered as the work.</summary>
    public const float OfferIsTheWork = 0.70f;

    /// <summary>
    /// Written by UpgradeAsync and read by ModelNote, possibly from different threads, hence
    /// volatile.
    /// </summary>
    private volatile SearchModelUpgrade _upgrade;

    /// <summary>What a name has to say of a meaning to be counted as one of the names.</summary>
    public const float NameMinScore = 0.7f;

    /// <summary>
    /// Written first in every index file and checked first on reading, together with the embedder's
    /// vector size; a mismatch in either makes the loader skip the file.
    /// </summary>
    private const int IndexMagic = 1448105537;

    /// <summary>
    /// Follows _indexName, so it points at the tuned file only after Embedder has run.
    /// </summary>
    private string IndexFile => _store.PathOf("index/" + _indexName);

    /// <summary>
    /// The names that mean what the query says. The choices the shop made for the same query before come first.
    /// </summary>
    public async Task<IReadOnlyList<SmartHit>> FindAsync(string kind, string query,
        IReadOnlyList<(int id, string name)> items, int take = 5, CancellationToken cancel = default)
    {
        // Key lowercases, turns ё into е, collapses whitespace and keeps at most 200 characters,
        // the same form RememberAsync stores, so the exact comparisons on Query below find earlier
        // picks; anything under three characters after that returns no hits.
        var key = Key(query);
        if (key.Length < 3 || items.Count == 0 || !IsReady) return [];

        // Phrases are read in SortOrder, so Meanings returns meanings in that order and the query
        // expansion follows it.
        List<ClientPhraseData> phrases;
        Dictionary<int, int> chosen;
        await using (var db = await _dbFactory.CreateDbContextAsync(cancel))
        {
            phrases = await db.ClientPhrases.Where(p => p.IsActive).OrderBy(p => p.SortOrder)
                .Select(p => new ClientPhraseData(p.Words, p.Meaning)).ToListAsync(cancel);
            // Maps item id to how often it was picked for this exact query; RememberAsync adds a
            // row only when none exists for the kind, query and item, so an item id appears once
            // here.
            chosen = await db.SearchChoices.Where(c => c.Kind == kind && c.Query == key)
                .ToDictionaryAsync(c => c.ItemId, c => c.Count, cancel);
        }

        // What was chosen under other queries of this kind, and what was taught for it.
        List<(int id, string words)> picked;
        // Both lists are read in a second context; the untuned path ignores them and Tuned uses
        // them as extra phrasings of the items.
        List<(int id, string words)> taught;
        await using (var db = await _dbFactory.CreateDbContextAsync(cancel))
        {
            // Picks made under any other query of this kind; in Tuned such a query counts toward
            // its item like a bank phrase.
            picked = (await db.SearchChoices.Where(c => c.Kind == kind && c.Query != key)
                .Select(c => new { c.ItemId, c.Query }).ToListAsync(cancel))
                .Select(c => (c.ItemId, c.Query)).ToList();
            // Taught queries are stored as choices under the kind with "-ai" appended; rows whose
            // query starts with '#' are left out.
            var teacher = kind + "-ai";
            taught = (await db.SearchChoices.Where(c => c.Kind == teacher && !c.Query.StartsWith("#"))
                .Select(c => new { c.ItemId, c.Query }).ToListAsync(cancel))
                .Select(c => (c.ItemId, c.Query)).ToList();
        }

        // Embedding is CPU-bound, so the rest runs on the thread pool and the awaiting caller is
        // not blocked.
        return await Task.Run<IReadOnlyList<SmartHit>>(() =>
        {
            var embedder = Embedder();
            // The returned array is aligned with items: vectors[i] belongs to items[i], duplicates
            // included.
            var vectors = Vectors(embedder, items.Select(i => i.name).ToList(), cancel, "search_document: ");
            if (_tuned) return Tuned(embedder, query, items, vectors, phrases, chosen, picked, taught, take, cancel);

            // The untuned path widens the query with the meanings of every active phrase it speaks
            // before embedding it once.
            var v = embedder.Embed("search_query: " + Expand(query, phrases));
            var hits = new List<SmartHit>();
            for (var i = 0; i < items.Count; i++)
            {
                // A higher dot product means the name lies closer to the query.
                var score = TextEmbedder.Dot(v, vectors[i]);
                var isMine = chosen.TryGetValue(items[i].id, out var count);
                // A remembered item's score becomes 1 plus its pick count, e.g. picked 3 times
                // gives 4, so among remembered items the more often picked comes first, and it is
                // kept below MinScore too.
                if (isMine) score = 1 + count;
                if (isMine || score >= MinScore)
                    hits.Add(new SmartHit(items[i].id, score, isMine));
            }

            // The best score among items not remembered; with none, DefaultIfEmpty makes it 0 and
            // the cutoff below falls back to MinScore alone.
            var best = hits.Where(h => !h.Remembered).Select(h => h.Score).DefaultIfEmpty(0).Max();
            // Example: with a best of 0.62 the list keeps scores from 0.47 up; remembered items
            // skip the cutoff, and Take runs after sorting, so they can push weaker matches off
            // the list.
            return hits.Where(h => h.Remembered || h.Score >= best - MaxBehindBest)
                .OrderByDescending(h => h.Score).Take(take).ToList();
        }, cancel);
    }

    /// <summary>
    /// A name's score is the highest of its own match, 0.8 times its best bank phrase, 0.9 times
    /// its best earlier pick and 0.7 times its best taught query, each compared with the query.
    /// </summary>
    private List<SmartHit> Tuned(TextEmbedder embedder, string query, IReadOnlyList<(int id, string name)> items,
        float[][] vectors, List<ClientPhraseData> phrases, Dictionary<int, int> chosen,
        List<(int id, string words)> picked, List<(int id, string words)> taught, int take, CancellationToken cancel)
    {
        // Maps item id to its first index; TryAdd keeps the first position when an id repeats, so
        // picks and taught queries raise only that entry.
        var byId = new Dictionary<int, int>();
        for (var i = 0; i < items.Count; i++) byId.TryAdd(items[i].id, i);

        // What the bank knows for every name, and the queries chosen and taught for them.
        var bank = items.Select((item, i) => BankOf(embedder, item.name, vectors[i], cancel)).ToArray();
        // All phrasings that need a query-style vector, made distinct so each is embedded and
        // stored once.
        var spoken = bank.SelectMany(b => b).Concat(picked.Select(p => p.words)).Concat(taught.Select(p => p.words)).Distinct().ToList();
        // Vectors returns its array in the order of spoken, and Distinct above keeps ToDictionary
        // from meeting a duplicate key.
        var phraseVectors = spoken.Zip(Vectors(embedder, spoken, cancel, "search_query: ")).ToDictionary(p => p.First, p => p.Second);

        // The raw query, without any expansion; picks and taught queries are compared with this
        // vector only.
        var v = embedder.Embed("search_query: " + query);

        // Only the phrases the shop added or changed itself widen the query; the default ones the tuned model already knows.
        var own = phrases.Where(p => !DefaultPhrases.Contains(p)
            && !ChangedPhrases.Any(c => c.symptoms == p.Words && c.now == p.Meaning)).ToList();
        // When none of the shop's own phrases match, expanded stays null and only the raw query is
        // scored.
        var meanings = Meanings(query, own);
        var expanded = meanings.Count > 0
            ? embedder.Embed("search_query: " + query + ". " + string.Join("; ", meanings)) : null;

        // Example: a direct match of 0.35 and a best bank phrase at 0.60 give max(0.35, 0.8 ×
        // 0.60) = 0.48.
        float Score(float[] q, int i)
        {
            var score = TextEmbedder.Dot(q, vectors[i]);
            foreach (var phrase in bank[i])
                score = Math.Max(score, BankWeight * TextEmbedder.Dot(q, phraseVectors[phrase]));
            return score;
        }

        var scores = new float[items.Count];
        // Taking the larger of the raw and expanded score means an expansion can raise a name but
        // never lower it.
        for (var i = 0; i < items.Count; i++)
            scores[i] = expanded is null ? Score(v, i) : Math.Max(Score(v, i), Score(expanded, i));

        // Example: an earlier pick matching the query at 0.70 lifts its item to at least 0.9 ×
        // 0.70 = 0.63; picks for ids not in items are skipped.
        foreach (var (id, words) in picked)
            if (byId.TryGetValue(id, out var i))
                scores[i] = Math.Max(scores[i], ChoiceWeight * TextEmbedder.Dot(v, phraseVectors[words]));

        // Taught queries count less than picks, so the same 0.70 match lifts an item only to 0.49.
        foreach (var (id, words) in taught)
            if (byId.TryGetValue(id, out var i))
                scores[i] = Math.Max(scores[i], TaughtWeight * TextEmbedder.Dot(v, phraseVectors[words]));

        var hits = new List<SmartHit>();
        for (var i = 0; i < items.Count; i++)
        {
            // Remembered items are scored and kept as in the untuned path, 1 plus the pick count.
            var isMine = chosen.TryGetValue(items[i].id, out var count);
            if (isMine || scores[i] >= TunedMinScore)
                hits.Add(new SmartHit(items[i].id, isMine ? 1 + count : scores[i], isMine));
        }

        // Same cutoff as the untuned path with the tuned limits: a best of 0.62 keeps scores from
        // 0.42 up, and nothing below 0.40.
        var top = hits.Where(h => !h.Remembered).Select(h => h.Score).DefaultIfEmpty(0).Max();
        return hits.Where(h => h.Remembered || h.Score >= top - TunedMaxBehindBest)
            .OrderByDescending(h => h.Score).Take(take).ToList();
    }

    /// <summary>The bank's phrases for the bank names that lie closest to a name.</summary>
    private string[] BankOf(TextEmbedder embedder, string name, float[] vector, CancellationToken cancel) =>
        _bankOf.GetOrAdd(name, _ =>
        {
            // The bank is read from the embedded resource once per process; only the result for
            // one name is cached per name.
            var bank = Bank.Value;
            // On a tuned install many of these vectors are already in _vectors from the shipped
            // bank file, so only the rest are embedded.
            var names = Vectors(embedder, bank.Select(b => b.name).ToList(), cancel, "search_document: ");
            // Keeps bank names scoring at least 0.8 against the item name, takes the 12 best,
            // flattens their wordings, drops repeats by Key and stops at 40 phrases.
            return Enumerable.Range(0, bank.Length)
                .Select(i => (i, score: TextEmbedder.Dot(vector, names[i])))
                .Where(x => x.score >= BankMinName)
                .OrderByDescending(x => x.score).Take(BankNames)
                .SelectMany(x => bank[x.i].wording)
                .DistinctBy(Key).Take(BankPhrases).ToArray();
        });

    /// <summary>Computes the vectors of the names ahead of the first search.</summary>
    public Task PrepareAsync(IReadOnlyList<string> names, CancellationToken cancel = default)
    {
        if (!IsReady) return Task.CompletedTask;
        // Filling the cache here means the first FindAsync on these names finds their vectors
        // already computed and saved.
        return Task.Run(() =>
        {
            var embedder = Embedder();
            var vectors = Vectors(embedder, names, cancel, "search_document: ");
            if (_tuned)
            {
                // On a tuned install the bank phrases of these names are also embedded as queries,
                // the form Tuned compares them in.
                var spoken = names.Select((n, i) => BankOf(embedder, n, vectors[i], cancel)).SelectMany(b => b).Distinct().ToList();
                Vectors(embedder, spoken, cancel, "search_query: ");
            }
        }, cancel);
    }

    /// <summary>Whether a meaning is one of the names, on a tuned install.</summary>
    public async Task<bool> IsOneOfAsync(string meaning, IReadOnlyList<string> names, CancellationToken cancel = default)
    {
        if (!IsReady || names.Count == 0) return false;
        return await Task.Run(() =>
        {
            var embedder = Embedder();
            // An untuned model answers false whatever the names are.
            if (!_tuned) return false;
            // The meaning is embedded as a document so it is compared like with like against the
            // names.
            var v = embedder.Embed("search_document: " + meaning);
            // True as soon as one name reaches NameMinScore against the meaning.
            return Vectors(embedder, names, cancel, "search_document: ").Any(x => TextEmbedder.Dot(v, x) >= NameMinScore);
        }, cancel);
    }

    /// <summary>Computes the vectors of the phrases ahead of the first search.</summary>
    public Task PreparePhrasesAsync(IReadOnlyList<string> phrases, CancellationToken cancel = default)
    {
        // An empty list starts no work.
        if (!IsReady || phrases.Count <= 0) return Task.CompletedTask;
        return Task.Run(() => Vectors(Embedder(), phrases, cancel, "search_query: "), cancel);
    }

    /// <summary>Brings the search model and its bank up to date, and starts over on them when either changed.</summary>
    public async Task UpgradeAsync(CancellationToken cancel = default)
    {
        if (!IsReady) return;
        // Raises ModelStateChanged so ModelNote can show the download in progress.
        Upgrade(SearchModelUpgrade.Running);
        try
        {
            var changed = await _store.BringUpToDateAsync(AiCatalog.Base, "search/model.safetensors", cancel);
            // The compound |= still evaluates its right side, so the bank file is brought up to
            // date even when the model already changed.
            changed |= await _store.BringUpToDateAsync(AiCatalog.Base, "search/bank-324341d8e6be.bin", cancel);
            // Drops the embedder and every cached vector so the next search opens the new files
            // and recomputes the hash, the tuned flag and the index name.
            if (changed) Release();
            Upgrade(SearchModelUpgrade.None);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Upgrade(SearchModelUpgrade.Failed);
            throw;
        }
    }

    /// <summary>
    /// Raised on each upgrade state change, on whatever thread UpgradeAsync continues on.
    /// </summary>
    public event Action? ModelStateChanged;

    private void Upgrade(SearchModelUpgrade state)
    {
        _upgrade = state;
        ModelStateChanged?.Invoke();
    }

    /// <summary>
    /// The presence of the bank file alone chooses the first note; without it the text follows the
    /// upgrade state.
    /// </summary>
    public string ModelNote => NoteOf(_store.Has(AiCatalog.Base, "search/bank-324341d8e6be.bin"), _upgrade);

    /// <summary>
    /// A user-facing note: one for an installed bank file, otherwise one per upgrade state, with
    /// None and any other state sharing the last.
    /// </summary>
    internal static string NoteOf(bool isNew, SearchModelUpgrade upgrade) =>
        isNew ? "Скачано и проверено · поиск на новой модели" : upgrade switch
        {
            SearchModelUpgrade.Running => "Скачано · докачивается новая модель поиска…",
            SearchModelUpgrade.Failed => "Скачано · новая модель поиска не скачалась, ещё раз — при следующем запуске",
            _ => "Скачано · новая модель поиска придёт при следующем запуске",
        };

    /// <summary>Remembers that an item was chosen for a query.</summary>
    public async Task RememberAsync(string kind, string query, int id)
    {
        var key = Key(query);
        // Queries shorter than three characters after normalization are not remembered, matching
        // the threshold FindAsync uses.
        if (key.Length < 3) return;

        await using var db = await _dbFactory.CreateDbContextAsync();
        db.AuditEnabled = false;
        // A pick is identified by kind, normalized query and item id together.
        var choice = await db.SearchChoices.FirstOrDefaultAsync(c => c.Kind == kind && c.Query == key && c.ItemId == id);
        if (choice == null)
            db.SearchChoices.Add(choice = new SearchChoice { Kind = kind, Query = key, ItemId = id });
        // Runs for a new row and for an existing one alike, so a repeated pick raises the count
        // FindAsync turns into 1 plus count.
        choice.Count++;
        choice.LastUsed = _clock.Now;
        await db.SaveChangesAsync();
    }

    /// <summary>The query with the meanings of the phrases it speaks added.</summary>
    public static string Expand(string query, IEnumerable<ClientPhraseData> phrases)
    {
        var meanings = Meanings(query, phrases);
        // Meanings are appended after a period and joined by semicolons, e.g. "скрипят колодки.
        // тормозные колодки, замена тормозных колодок".
        return meanings is not { Count: > 0 } ? query : query + ". " + string.Join("; ", meanings);
    }

    /// <summary>The meanings of the phrases a query speaks, a slip of one letter included.</summary>
    public static IReadOnlyList<string> Meanings(string query, IEnumerable<ClientPhraseData> phrases)
    {
        // Spaces on both ends let a variant that keeps its trailing space also match at the end of
        // the query.
        var text = " " + Normal(query) + " ";
        // The query's words, split on anything that is not a letter or digit, are what Slip
        // compares against.
        var words = Regex.Split(Normal(query), @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).ToList();

        var meanings = new List<string>();
        foreach (var phrase in phrases)
        {
            // A phrase's Words holds '|'-separated variants; a variant that ended in a space keeps
            // one after normalizing, so "то " matches "то" as a word in "замена то" but not the
            // start of "тормоз".
            var variants = phrase.Words.Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => Normal(w) + (w.EndsWith(' ') ? " " : ""))
                .Where(w => w.Trim().Length > 0).ToList();
            // The lookbehind makes a variant start at a word start, not after a letter, digit or
            // hyphen, and nothing bounds its end, so it works as a prefix: "печк" matches "печка"
            // and "печку".
            if ((variants.Any(w => Regex.IsMatch(text, @"(?<![\p{L}\p{Nd}-])" + Regex.Escape(w)))
                    || variants.Any(w => words.Any(word => Slip(word, w))))
                && !meanings.Contains(phrase.Meaning))
                meanings.Add(phrase.Meaning);
        }
        return meanings;
    }

    /// <summary>Whether a word starts with a variant but for two letters swapped, one letter missing or one too many.</summary>
    internal static bool Slip(string word, string variant)
    {
        // Short or non-letter variants, words too short to hold a one-letter slip, a different
        // first letter, or an exact prefix match are no slip; the last case is already found by
        // the regex in Meanings.
        var length = variant.Length;
        if (length < 6 || variant.Any(c => !char.IsLetter(c)) || word.Length < length - 1
            || word[0] != variant[0] || word.StartsWith(variant))
            return false;

        // Swapped letters: for "амортиз" and "аомртизатор" the first difference is at 1, the two
        // letters there are crossed, and "ртиз" after them agrees, so it matches.
        if (word.Length >= length)
        {
            var same = word[..length];
            // Cannot come up empty, since the word does not start with the variant and both are at
            // least length long here.
            var at = Enumerable.Range(0, length).First(i => same[i] != variant[i]);
            if (at + 1 < length && same[at] == variant[at + 1] && same[at + 1] == variant[at]
                && same[(at + 2)..] == variant[(at + 2)..])
                return true;
        }

        // Missing letter: the word's first length − 1 letters equal the variant with one inner
        // letter dropped, e.g. "сайлент" without "й" gives "салент", which starts "салентблок".
        var shorter = word[..(length - 1)];
        for (var i = 1; i < length - 1; i++)
            if (variant.Remove(i, 1) == shorter) return true;

        // Extra letter: dropping one letter from the word's first length + 1 letters gives the
        // variant, e.g. "аммортиз" without its second letter is "амортиз".
        if (word.Length > length)
            for (var i = 1; i < length; i++)
                if (word[..(length + 1)].Remove(i, 1) == variant) return true;

        return false;
    }

    public async Task<IReadOnlyList<string>> MeaningsAsync(string query, CancellationToken cancel = default)
    {
        // Uses the same three-character threshold as FindAsync and loads the same active phrases
        // in SortOrder.
        if (Key(query).Length < 3) return [];
        await using var db = await _dbFactory.CreateDbContextAsync(cancel);
        var phrases = await db.ClientPhrases.Where(p => p.IsActive).OrderBy(p => p.SortOrder)
            .Select(p => new ClientPhraseData(p.Words, p.Meaning)).ToListAsync(cancel);
        return Meanings(query, phrases);
    }

    /// <summary>The name a new item would be offered under: the first meaning, or its last part when that says a work.</summary>
    public static string OfferName(string query, IReadOnlyList<string> meanings)
    {
        // With no meanings the offer is the trimmed query itself.
        var name = query.Trim();
        if (meanings.Count > 0)
        {
            name = meanings[0].Trim();
            var parts = name.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // For "тормозные колодки, замена тормозных колодок" the last part has three words and
            // becomes the name; a meaning holding a colon, or whose last part is one word, is kept
            // whole.
            if (!name.Contains(':') && parts.Length > 1 && parts[^1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2)
                name = parts[^1];
        }
        name = Spaces().Replace(name, " ");
        // Example outcome: "замена тормозных колодок" comes out as "Замена тормозных колодок";
        // longer names are cut to 100 characters first.
        if (name.Length > 100) name = name[..100].TrimEnd();
        return name.Length == 0 ? name : char.ToUpper(name[0]) + name[1..];
    }

    /// <summary>The work of the bank a query is for, when one is close enough.</summary>
    public async Task<string?> WorkNameAsync(string query, CancellationToken cancel = default)
    {
        // Queries below the three-character threshold are not looked up at all.
        if (!IsReady || Key(query).Length < 3) return null;
        return await Task.Run<string?>(() =>
        {
            var embedder = Embedder();
            // Only a tuned install offers a work name.
            if (!_tuned) return null;
            var names = WorkNames.Value;
            var vectors = Vectors(embedder, names, cancel, "search_document: ");
            var v = embedder.Embed("search_query: " + query);

            // Starting from -1 and 0 means a name is taken only with a positive score, and the
            // check below also turns down NaN and anything under 0.70.
            var best = -1;
            var score = 0f;
            for (var i = 0; i < names.Length; i++)
            {
                var s = TextEmbedder.Dot(v, vectors[i]);
                if (s > score)
                {
                    score = s;
                    best = i;
                }
            }
            if (best < 0 || !(score >= OfferIsTheWork)) return null;
            // A trailing parenthesized remark is removed from the chosen bank name before it is
            // offered.
            return Regex.Replace(names[best], @"\s*\([^)]*\)\s*$", "");
        }, cancel);
    }

    /// <summary>Whether a query starts with a word for doing a work.</summary>
    public static bool NamesAWork(string query)
    {
        var text = Normal(query);
        // The query is lowercased and normalized, so "Замена масла" starts with "замен"; the
        // comparison is ordinal.
        return WorkWords.Any(w => text.StartsWith(w, StringComparison.Ordinal));
    }

    /// <summary>The name to offer for what a query means, when it differs from the query itself.</summary>
    public static string? MeantOffer(string query, IReadOnlyList<string> meanings, bool meant)
    {
        // No offer when there is no meaning, when the caller passes meant as true, or when the
        // query already names a work.
        if (meanings.Count == 0 || meant || NamesAWork(query)) return null;
        var offer = OfferName(query, meanings);
        // The offer is compared after Key, so differing only in case or spacing from the query's
        // own offer gives null.
        return Key(offer) == Key(OfferName(query, [])) ? null : offer;
    }

    /// <summary>Whether a name holds two thirds of the words of some part of a meaning.</summary>
    public static bool Covers(string name, string meaning)
    {
        var have = Words(name).ToList();
        // The meaning is split into parts at commas, semicolons and colons; one part that is
        // covered is enough.
        return meaning.Split([',', ';', ':'], StringSplitOptions.RemoveEmptyEntries).Any(part =>
        {
            var need = Words(part).Distinct().ToList();
            // Example: for "замена колодок" and the part "замена тормозных колодок", two of three
            // words match, and 2 × 3 ≥ 3 × 2 holds, so it covers.
            return need.Count > 0 && need.Count(w => have.Any(h => SameWord(h, w))) * 3 >= need.Count * 2;
        });
    }

    /// <summary>
    /// Words under three characters are left out of both sides of Covers.
    /// </summary>
    private static IEnumerable<string> Words(string text) =>
        Regex.Split(Normal(text), @"[^\p{L}\p{Nd}]+").Where(w => w.Length >= 3);

    /// <summary>Whether two words are the same, or share a stem of four letters and differ only in their endings.</summary>
    internal static bool SameWord(string a, string b)
    {
        // Counts the length of the common prefix of the two words.
        var same = 0;
        while (same < a.Length && same < b.Length && a[same] == b[same]) same++;
        // Example: "колодок" and "колодки" share "колод", five letters, which is at least 4 and at
        // least 7 − 2, so they count as one word.
        return same == a.Length && same == b.Length || same >= 4 && same >= Math.Min(a.Length, b.Length) - 2;
    }

    public static string Key(string text)
    {
        // A null text becomes empty, so Key never throws on null and the length checks see zero.
        var key = Normal(text ?? "");
        return key.Length <= 200 ? key : key[..200];
    }

    /// <summary>
    /// Lowercases invariantly, turns ё into е and collapses every run of whitespace to one space
    /// before trimming.
    /// </summary>
    private static string Normal(string text) => Spaces().Replace(text.ToLowerInvariant().Replace('ё', 'е'), " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Returns the one embedder, building it on first use; the tuned flag and index name are set
    /// before LoadIndex, because the index path depends on them.
    /// </summary>
    private TextEmbedder Embedder()
    {
        lock (_gate)
        {
            if (_embedder != null) return _embedder;
            try
            {
                _embedder = new TextEmbedder(_store.PathOf("search"));
                var sha = AiModelStore.Sha256Of(_store.PathOf("search/model.safetensors"));
                _tuned = sha == AiCatalog.Base.Files.First(f => f.Path == "search/model.safetensors").Sha256;
                _indexName = _tuned ? "names-" + sha[..12] + ".bin" : "names-v1.bin";
            }
            catch (Exception e) when (e is IOException or InvalidDataException or KeyNotFoundException or JsonException)
            {
                // Open and parse errors are turned into a ServiceException whose message tells the
                // user to remove and download the base set again.
                throw new ServiceException("Не удалось открыть модель поиска (" + e.Message + "). Удалите «Основной набор» и скачайте снова.");
            }
            LoadIndex();
            // Bank vectors come after the index, so a failed index read that clears the dictionary
            // cannot remove them on this load.
            if (_tuned) LoadBankVectors();
            return _embedder;
        }
    }

    /// <summary>
    /// Returns vectors aligned with names, embedding only keys not yet cached, and saves the index
    /// when any were added.
    /// </summary>
    private float[][] Vectors(TextEmbedder embedder, IReadOnlyList<string> names, CancellationToken cancel,
        string prefix = "search_document: ")
    {
        var keys = names.Select(n => prefix + n.Trim()).ToArray();
        var missing = keys.Distinct().Where(k => !_vectors.ContainsKey(k)).ToList();
        if (missing.Count > 0)
        {
            // Missing keys are embedded in parallel on half the processors, at least one; a
            // cancellation ends the loop with OperationCanceledException.
            Parallel.ForEach(missing,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2), CancellationToken = cancel },
                k => _vectors[k] = embedder.Embed(k));
            // Several searches can add vectors at once, so the count is updated atomically.
            Interlocked.Add(ref _unsaved, missing.Count);
            // SaveIndex rewrites the whole index file, not only the new entries.
            SaveIndex();
        }
        return keys.Select(k => _vectors[k]).ToArray();
    }

    /// <summary>The vectors of the bank that ship with the tuned model.</summary>
    private void LoadBankVectors()
    {
        try
        {
            var path = _store.PathOf("search/bank-324341d8e6be.bin");
            // A missing bank file leaves the tuned model working; bank vectors are then embedded
            // on demand.
            if (!File.Exists(path)) return;

            using var reader = new BinaryReader(new BufferedStream(File.OpenRead(path), 65536), Encoding.UTF8);
            // The same header check as the index: a different magic number or vector size skips
            // the file.
            if (reader.ReadInt32() != IndexMagic || reader.ReadInt32() != _embedder!.Size) return;
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                var vector = new float[_embedder.Size];
                for (var j = 0; j < vector.Length; j++) vector[j] = reader.ReadSingle();
                _vectors[key] = vector;
                // Marks the key as shipped so SaveIndex leaves it out of the index file.
                _ready.Add(key);
            }
        }
        catch (IOException)
        {
        }
    }

    private void LoadIndex()
    {
        // The flag is set before reading, so a failed read is not retried until Release resets it.
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (!File.Exists(IndexFile)) return;

            using var reader = new BinaryReader(File.OpenRead(IndexFile), Encoding.UTF8);
            // The header check needs _embedder, which Embedder has set before it calls this.
            if (reader.ReadInt32() != IndexMagic || reader.ReadInt32() != _embedder!.Size) return;
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                var vector = new float[_embedder.Size];
                for (var j = 0; j < vector.Length; j++) vector[j] = reader.ReadSingle();
                _vectors[key] = vector;
            }
        }
        catch (IOException)
        {
            // A truncated file raises EndOfStreamException, an IOException, so a partly read index
            // is dropped whole instead of leaving some vectors.
            _vectors.Clear();
        }
    }

    private void SaveIndex()
    {
        lock (_gate)
        {
            // Nothing to write when no vector was added since the last save or the model was
            // released.
            if (_unsaved == 0 || _embedder == null) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(IndexFile)!);
                // Writing to a side file and moving it over the index keeps the old index intact
                // if writing fails halfway.
                var part = IndexFile + ".part";
                using (var writer = new BinaryWriter(File.Create(part), Encoding.UTF8))
                {
                    // Only vectors computed here are written; the shipped bank vectors stay in
                    // their own file.
                    var own = _vectors.Where(v => !_ready.Contains(v.Key)).ToArray();
                    writer.Write(IndexMagic);
                    writer.Write(_embedder.Size);
                    writer.Write(own.Length);
                    foreach (var (key, vector) in own)
                    {
                        writer.Write(key);
                        foreach (var x in vector) writer.Write(x);
                    }
                }
                // The move replaces an existing index.
                File.Move(part, IndexFile, true);
                // On an IOException this line is not reached, so _unsaved stays up and the next
                // Vectors call tries to save again.
                _unsaved = 0;
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>Lets go of the model and of every vector, so the next search opens them anew.</summary>
    public void Release()
    {
        lock (_gate)
        {
            // The tuned flag and index name are not reset here; the next Embedder call sets both
            // again from the files.
            _embedder = null;
            _vectors.Clear();
            _bankOf.Clear();
            _ready.Clear();
            _loaded = false;
        }
    }

    /// <summary>The bank of names and the phrases that say each of them.</summary>
    private static readonly Lazy<(string name, string[] wording)[]> Bank = new(() =>
    {
        // The bank is an embedded resource; a missing one throws as soon as Bank.Value is first
        // read.
        using var stream = typeof(SmartSearchService).Assembly.GetManifestResourceStream("VelvoRix.Services.Resources.search-phrases.tsv")
            ?? throw new InvalidOperationException("No bank of phrases in the program.");
        using var reader = new StreamReader(stream, Encoding.UTF8);

        var byName = new Dictionary<string, List<string>>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // A line is split at its first tab into bank name and wording; lines without a tab or
            // starting with one are skipped.
            var tab = line.IndexOf('\t');
            if (tab <= 0) continue;
            // Lines with the same name add to one list, so a name can carry many wordings.
            if (!byName.TryGetValue(line[..tab], out var words)) byName[line[..tab]] = words = [];
            words.Add(line[(tab + 1)..]);
        }
        return byName.Select(p => (p.Key, p.Value.ToArray())).ToArray();
    });

    /// <summary>The phrases a new shop starts with.</summary>
    public static readonly IReadOnlyList<ClientPhraseData> DefaultPhrases =
    [
        new("чек|check|чекэнджин|ошибка на панели", "компьютерная диагностика двигателя"),
        new("дворник", "щётки стеклоочистителя, замена щёток стеклоочистителя"),
        new("кондей|кондер|кондиц|не холодит", "кондиционер, заправка кондиционера"),
        new("воняет из кондиц|запах из кондиц|воняет из кондея|пахнет из печк|воняет из печк", "чистка испарителя кондиционера"),
        new("печк", "отопитель салона, диагностика отопителя"),
        new("то |то-|плановое|техобслуж|регламент", "техническое обслуживание: замена масла ДВС, фильтров"),
        new("коробк|коробас|кпп", "коробка передач, диагностика коробки передач"),
        new("автомат", "АКПП, диагностика АКПП"),
        new("пинает|дергает|толкает|рывк", "рывки при переключении, замена масла в АКПП, диагностика АКПП"),
        new("механик", "МКПП, диагностика МКПП"),
        new("ходовк|подвеск", "ходовая часть, диагностика ходовой"),
        new("шаров", "шаровая опора, замена шаровой опоры"),
        new("косточк|стойки стаба|стабилиз", "стойка стабилизатора, замена стойки стабилизатора"),
        new("сайлент|сайленты", "сайлентблоки рычага, замена сайлентблоков рычага"),
        new("амортиз|аморт|амики|стойк", "амортизатор, замена амортизатора"),
        new("грм", "ремень ГРМ с роликами, замена ремня ГРМ с роликами"),
        new("развал|сход-развал|схождени|тянет вправо|тянет влево|уводит|тянет в сторону", "регулировка развала-схождения"),
        new("переобу|резин|шиномонтаж|колеса на зиму|колеса на лето|сезонн", "балансировка колёс, шиномонтаж колёс"),
        new("балансир|бьет в руль на скорости|вибрац", "балансировка колёс"),
        new("бьет в руль при торможении|бьет руль при торможении|бьет педаль", "тормозные диски, замена тормозных дисков"),
        new("колодк", "тормозные колодки, замена тормозных колодок"),
        new("скрип|свистят тормоза|тормоза свистят", "тормозные колодки, замена тормозных колодок"),
        new("тормоз", "тормозная система, колодки, диски, диагностика тормозной системы"),
        new("тормозух|тормозная жидкост", "замена тормозной жидкости"),
        new("мягкая педаль|педаль провал|прокач", "прокачка тормозной системы"),
        new("стучит|стук", "стук в подвеске, диагностика ходовой части"),
        new("теч|потек|подтек|капает|сопли|лужа под машин", "течь, поиск утечки технической жидкости"),
        new("антифриз|тосол|охлаждайк", "охлаждающая жидкость, антифриз, система охлаждения, замена антифриза"),
        new("греется|закипа|перегрев", "система охлаждения, помпа, патрубки, антифриз, диагностика системы охлаждения"),
        new("не заводит|не крутит|не схватывает", "аккумулятор, стартер, диагностика запуска двигателя"),
        new("аккум|акб", "аккумулятор, замена аккумулятора"),
        new("сел аккум|разрядил", "проверка аккумулятора и зарядки"),
        new("генератор|гена ", "генератор, проверка зарядки"),
        new("свист под капот|свист из-под капот|свистит ремень|свистит при запуске", "ремень генератора, приводной ремень, замена приводного ремня"),
        new("свеч", "свечи зажигания, замена свечей зажигания"),
        new("троит|пропуски", "свечи зажигания, катушки зажигания, компьютерная диагностика двигателя"),
        new("глохнет|плавают обороты", "компьютерная диагностика двигателя"),
        new("жрет масло|масложор|расход масла", "расход масла, диагностика двигателя"),
        new("дымит", "диагностика двигателя"),
        new("глушак|глушит|выхлоп|рычит|банка", "глушитель, выхлопная система, ремонт выхлопной системы"),
        new("гудит на скорости|гул на скорости", "подшипник ступицы, диагностика ходовой части"),
        new("люфт руля|люфт в руле|стучит руль|рейк", "рулевая рейка, рулевые тяги, наконечники, диагностика рулевого управления"),
        new("гур", "гидроусилитель руля, диагностика ГУР"),
        new("сцеп|ведет|буксует|пробуксов", "сцепление, ремонт сцепления"),
        new("ближн|дальн|фара|лампочк|не горит", "лампа, фары, замена лампы"),
        new("габарит", "лампа габаритов, замена лампы габаритов"),
        new("поворотник", "лампа указателя поворота, замена лампы указателя поворота"),
        new("светят криво|слепят|настро фар", "регулировка фар"),
        new("салонник", "салонный фильтр, замена салонного фильтра"),
        new("воздушник", "воздушный фильтр, замена воздушного фильтра"),
        new("масло в коробк|масло в автомат|масло в акпп", "замена масла в АКПП"),
        new("маслян|поменять масло|замена масла|масло", "масло моторное, замена масла ДВС с фильтром"),
        new("мойка мотор|помыть мотор|мотор грязн|двигатель грязн", "мойка двигателя"),
        new("пыльник шрус|пыльники шрус|пыльник гранат|пыльник привод", "пыльник ШРУС, замена пыльника ШРУС"),
        new("шрус|граната|хрустит при повороте|хруст при повороте", "ШРУС, пыльник ШРУС, ремонт ШРУС"),
        new("лямбд", "датчик кислорода, замена датчика кислорода"),
        new("форсунк|инжектор", "чистка форсунок"),
        new("кат |катализ", "катализатор, замена катализатора"),
        new("шумк", "шумоизоляция, установка шумоизоляции"),
        new("сигналк", "сигнализация, установка сигнализации"),
        new("лобовух|лобовое", "лобовое стекло, замена лобового стекла"),
        new("мотор", "двигатель, диагностика двигателя"),
        new("комп", "компьютерная диагностика"),
    ];

    /// <summary>Default phrases whose meaning changed: the words, the meaning they had, and the one they have now.</summary>
    public static readonly IReadOnlyList<(string symptoms, string was, string now)> ChangedPhrases =
    [
        ("троит|пропуски", "свечи зажигания, катушки зажигания", "свечи зажигания, катушки зажигания, компьютерная диагностика двигателя"),
        ("тормоз", "тормозная система, колодки, диски", "тормозная система, колодки, диски, диагностика тормозной системы"),
    ];

    /// <summary>Default phrases that were reworded: the words and meaning they had, and the words and meaning they have now.</summary>
    public static readonly IReadOnlyList<(string oldWords, string oldMeaning, string newWords, string newMeaning)> NamedPhrases =
    [
        ("дворник", "щётки стеклоочистителя", "дворник", "щётки стеклоочистителя, замена щёток стеклоочистителя"),
        ("печк", "отопитель салона", "печк", "отопитель салона, диагностика отопителя"),
        ("коробк|коробас|кпп", "коробка передач", "коробк|коробас|кпп", "коробка передач, диагностика коробки передач"),
        ("автомат", "АКПП", "автомат", "АКПП, диагностика АКПП"),
        ("пинает|дергает|толкает|рывк", "рывки при переключении, замена масла в АКПП", "пинает|дергает|толкает|рывк", "рывки при переключении, замена масла в АКПП, диагностика АКПП"),
        ("механик", "МКПП", "механик", "МКПП, диагностика МКПП"),
        ("шаров", "шаровая опора", "шаров", "шаровая опора, замена шаровой опоры"),
        ("косточк|стойки стаба|стабилиз", "стойка стабилизатора", "косточк|стойки стаба|стабилиз", "стойка стабилизатора, замена стойки стабилизатора"),
        ("сайлент|сайленты", "сайлентблоки рычага", "сайлент|сайленты", "сайлентблоки рычага, замена сайлентблоков рычага"),
        ("амортиз|аморт|амики|стойк", "амортизатор", "амортиз|аморт|амики|стойк", "амортизатор, замена амортизатора"),
        ("грм", "ремень ГРМ с роликами", "грм", "ремень ГРМ с роликами, замена ремня ГРМ с роликами"),
        ("переобу|резин|шиномонтаж|колеса на зиму|колеса на лето|сезонн", "шиномонтаж, балансировка колёс", "переобу|резин|шиномонтаж|колеса на зиму|колеса на лето|сезонн", "балансировка колёс, шиномонтаж колёс"),
        ("бьет в руль при торможении|бьет руль при торможении|бьет педаль", "тормозные диски", "бьет в руль при торможении|бьет руль при торможении|бьет педаль", "тормозные диски, замена тормозных дисков"),
        ("скрип|свистят тормоза|тормоза свистят", "тормозные колодки", "скрип|свистят тормоза|тормоза свистят", "тормозные колодки, замена тормозных колодок"),
        ("течет|подтекает|сопли|лужа под машин", "течь", "теч|потек|подтек|капает|сопли|лужа под машин", "течь, поиск утечки технической жидкости"),
        ("антифриз|тосол|охлаждайк", "охлаждающая жидкость, антифриз, система охлаждения", "антифриз|тосол|охлаждайк", "охлаждающая жидкость, антифриз, система охлаждения, замена антифриза"),
        ("греется|закипа|перегрев", "система охлаждения: помпа, патрубки, антифриз", "греется|закипа|перегрев", "система охлаждения, помпа, патрубки, антифриз, диагностика системы охлаждения"),
        ("не заводит|не крутит|не схватывает", "аккумулятор, стартер", "не заводит|не крутит|не схватывает", "аккумулятор, стартер, диагностика запуска двигателя"),
        ("аккум|акб", "аккумулятор", "аккум|акб", "аккумулятор, замена аккумулятора"),
        ("свист под капот|свист из-под капот|свистит ремень|свистит при запуске", "ремень генератора, приводной ремень", "свист под капот|свист из-под капот|свистит ремень|свистит при запуске", "ремень генератора, приводной ремень, замена приводного ремня"),
        ("свеч", "свечи зажигания", "свеч", "свечи зажигания, замена свечей зажигания"),
        ("глушак|глушит|выхлоп|рычит|банка", "глушитель, выхлопная система", "глушак|глушит|выхлоп|рычит|банка", "глушитель, выхлопная система, ремонт выхлопной системы"),
        ("гудит на скорости|гул на скорости", "подшипник ступицы", "гудит на скорости|гул на скорости", "подшипник ступицы, диагностика ходовой части"),
        ("люфт руля|люфт в руле|стучит руль|рейк", "рулевая рейка, рулевые тяги, наконечники", "люфт руля|люфт в руле|стучит руль|рейк", "рулевая рейка, рулевые тяги, наконечники, диагностика рулевого управления"),
        ("гур", "гидроусилитель руля", "гур", "гидроусилитель руля, диагностика ГУР"),
        ("сцеп|ведет|буксует|пробуксов", "сцепление", "сцеп|ведет|буксует|пробуксов", "сцепление, ремонт сцепления"),
        ("ближн|дальн|фара|лампочк|не горит", "лампа, фары", "ближн|дальн|фара|лампочк|не горит", "лампа, фары, замена лампы"),
        ("габарит", "лампа габаритов", "габарит", "лампа габаритов, замена лампы габаритов"),
        ("поворотник", "лампа указателя поворота", "поворотник", "лампа указателя поворота, замена лампы указателя поворота"),
        ("салонник", "салонный фильтр", "салонник", "салонный фильтр, замена салонного фильтра"),
        ("воздушник", "воздушный фильтр", "воздушник", "воздушный фильтр, замена воздушного фильтра"),
        ("маслян|поменять масло|замена масла|масло", "замена масла ДВС с фильтром, масло моторное", "маслян|поменять масло|замена масла|масло", "масло моторное, замена масла ДВС с фильтром"),
        ("шрус|граната|хрустит при повороте|хруст при повороте", "ШРУС, пыльник ШРУС", "шрус|граната|хрустит при повороте|хруст при повороте", "ШРУС, пыльник ШРУС, ремонт ШРУС"),
        ("лямбд", "датчик кислорода", "лямбд", "датчик кислорода, замена датчика кислорода"),
        ("кат |катализ", "катализатор", "кат |катализ", "катализатор, замена катализатора"),
        ("шумк", "шумоизоляция", "шумк", "шумоизоляция, установка шумоизоляции"),
        ("сигналк", "сигнализация", "сигналк", "сигнализация, установка сигнализации"),
        ("лобовух|лобовое", "лобовое стекло", "лобовух|лобовое", "лобовое стекло, замена лобового стекла"),
        ("мотор", "двигатель", "мотор", "двигатель, диагностика двигателя"),
    ];

    /// <summary>Default phrases inserted later: the words, and the words of the phrase they stand before.</summary>
    public static readonly IReadOnlyList<(string words, string before)> InsertedPhrases =
    [
        ("пыльник шрус|пыльники шрус|пыльник гранат|пыльник привод", "шрус|граната|хрустит при повороте|хруст при повороте"),
    ];

    /// <summary>The words of default phrases added later.</summary>
    public static readonly IReadOnlyList<string> AddedPhrases = ["колодк"];

    /// <summary>The works among the bank's names.</summary>
    private static readonly Lazy<string[]> WorkNames = new(() => Bank.Value.Select(b => b.name).Where(NamesAWork).ToArray());

    /// <summary>
    /// Lowercase prefixes tested with StartsWith on the normalized query in NamesAWork, which also
    /// picks WorkNames out of the bank.
    /// </summary>
    private static readonly string[] WorkWords =
    [
        "замен", "заменит", "меня", "поменя", "смен", "ремонт", "устан", "постав", "снят", "снять", "с/у", "регулир",
        "настро", "диагност", "чистк", "почист", "промыв", "промыт", "прокач", "заправ", "балансир", "шиномонтаж",
        "полиров", "мойк", "помыт", "провер", "покрас", "сварк", "заварит", "перебор", "шлиф", "притир",
    ];
}
