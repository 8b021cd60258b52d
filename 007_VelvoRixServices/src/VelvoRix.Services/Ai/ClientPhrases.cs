/*
 * Keeps the owner's phrase dictionary, where each row maps spoken word forms to a price-line
 * meaning, and opens a fresh database context for each call. Listing reads rows without tracking,
 * in SortOrder and then Id order. Saving normalizes the words and rejects empty words or meaning,
 * then updates the row or adds a new one. Deleting removes a row by id, and a missing row raises
 * ServiceException.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Ai;

/// <summary>The owner's own way of saying which price line a phrase from the
/// call means.</summary>
public sealed class ClientPhraseService(IDbContextFactory<AppDbContext> dbFactory)
{
    public async Task<List<ClientPhrase>> ListAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.ClientPhrases.AsNoTracking()
            .OrderBy(p => p.SortOrder).ThenBy(p => p.Id).ToListAsync();
    }

    public async Task<ClientPhrase> SaveAsync(ClientPhraseEdit data)
    {
        // For example, " Диагностика |  " becomes "диагностика ": it is lowercased, the trailing
        // space is kept, and the blank form is dropped.
        var words = CleanWords(data.Words);
        if (words.Length == 0)
            throw new ServiceException("Укажите, как говорят: одно или несколько слов через «|».");
        var meaning = data.Meaning?.Trim() ?? "";
        if (meaning.Length == 0)
            throw new ServiceException(
                "Укажите, что это в прайсе — например, «компьютерная диагностика двигателя».");

        await using var db = await dbFactory.CreateDbContextAsync();
        // These rows are loaded tracked, so a found row's changes are written by SaveChangesAsync.
        var all = await db.ClientPhrases.ToListAsync();
        // Id 0 means a new row that goes after the highest SortOrder: with orders 1 and 4 it gets
        // 5, and in an empty table it gets 1.
        var phrase = data.Id != 0
            ? all.FirstOrDefault(p => p.Id == data.Id)
                ?? throw new ServiceException("Строка словаря не найдена.")
            : db.ClientPhrases.Add(new ClientPhrase
            {
                SortOrder = all.Count == 0 ? 1 : all.Max(p => p.SortOrder) + 1,
            }).Entity;
        phrase.Words = words;
        phrase.Meaning = meaning;
        phrase.IsActive = data.IsActive;
        await db.SaveChangesAsync();
        return phrase;
    }

    public async Task DeleteAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var phrase = await db.ClientPhrases.FindAsync(id)
            ?? throw new ServiceException("Строка словаря не найдена.");
        db.ClientPhrases.Remove(phrase);
        await db.SaveChangesAsync();
    }

    /// <summary>«|»-joined speech forms, each its own phrase; a form that ends
    /// in a space keeps it.</summary>
    public static string CleanWords(string words) => string.Join("|",
        (words ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => (Text: string.Join(" ", w.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .ToLowerInvariant(), Trailing: w.EndsWith(' ')))
            .Where(w => w.Text.Length > 0)
            .Select(w => w.Trailing ? w.Text + " " : w.Text));
}
