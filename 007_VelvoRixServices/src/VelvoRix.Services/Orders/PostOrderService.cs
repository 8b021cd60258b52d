/*
 * Reads posts from a fresh context on each call and orders them by their stored position, with
 * unset positions after all set ones. Saving writes positions 1, 2, 3… in the order of the given
 * ids.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Orders;

/// <summary>Посты и порядок их вывода в списках.</summary>
public sealed class PostOrderService(IDbContextFactory<AppDbContext> dbFactory)
{
    /// <summary>Посты по порядку выборки: свои значения 1, 2, 3…, незаданные — по алфавиту в конце.</summary>
    public async Task<List<Post>> OrderedAsync(bool onlyActive = false)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var posts = await db.Posts.AsNoTracking().Where(p => !onlyActive || p.IsActive).ToListAsync();
        return Sort(posts);
    }

    /// <summary>
    /// Zero means unset and sorts as int.MaxValue, so orders 2, 0, 1 come out as 1, 2, then the
    /// unset post; equal keys fall back to name.
    /// </summary>
    public static List<Post> Sort(IEnumerable<Post> posts) =>
        posts.OrderBy(p => p.SortOrder == 0 ? int.MaxValue : p.SortOrder)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Переставить посты в указанный порядок: первый — "1".</summary>
    public async Task SaveOrderAsync(IReadOnlyList<int> postIds)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        // Loaded with tracking so the SaveChangesAsync call at the end writes the new positions.
        var posts = await db.Posts.ToListAsync();
        for (var i = 0; i < postIds.Count; i++)
        {
            var post = posts.FirstOrDefault(p => p.Id == postIds[i]);
            // An unknown id is skipped but still uses its number: ids [7, 99, 3] with no post 99
            // give 1 and 3. Posts left out keep their old order.
            if (post != null) post.SortOrder = i + 1;
        }
        await db.SaveChangesAsync();
    }
}
