using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Maintenance;

/// <summary>
/// The assembled picture of one car:
/// - How many times the car has visited, when first and when last.
/// - The product matrix: what each product is now due.
/// - The work recommendations recorded at its past visits.
/// The mileage is either the car's recorded one or an estimate.
/// </summary>
public sealed record CarHistory(
    int                             Visits,
    DateTime?                       FirstVisit,
    CarVisit?                       LastVisit,
    int?                            Mileage,
    /// <summary>True when <see cref="Mileage"/> is the estimate, not the car's reading.</summary>
    bool                            MileageEstimated,
    IReadOnlyList<MaintenanceRow>   Maintenance,
    IReadOnlyList<RecommendationRow> Recommendations)
{
    public static readonly CarHistory Empty = new(
        0, null, null, null, false, [], []);

    /// <summary>Recommendations grouped one group per order, for the first <paramref name="orders"/> orders.</summary>
    public IReadOnlyList<IReadOnlyList<RecommendationRow>> RecentRecommendations(int orders = 3) =>
        Recommendations
            .GroupBy(r => r.OrderId)
            .Take(orders)
            .Select(g => (IReadOnlyList<RecommendationRow>)g.ToList())
            .ToList();

    /// <summary>How many open recommendations fall into the orders beyond the first <paramref name="orders"/>.</summary>
    public int OlderOpen(int orders = 3) =>
        Recommendations
            .GroupBy(r => r.OrderId)
            .Skip(orders)
            .Sum(g => g.Count(r => r.IsOpen));

    /// <summary>True if some product is overdue or due soon, or a recommendation is still open.</summary>
    public bool HasNews =>
        Maintenance.Any(m => m.Due is MaintenanceDue.Overdue or MaintenanceDue.Soon)
        || Recommendations.Any(r => r.IsOpen);

    /// <summary>
    /// One line for the works column: the products past their change, those due soon,
    /// then the recommendations still waiting. Null when there is nothing waiting.
    /// </summary>
    public string? Hint()
    {
        var parts = new List<string>();

        var overdue = Maintenance
            .Where(m => m.Due == MaintenanceDue.Overdue)
            .Select(m => Lower(m.Item.Name))
            .ToList();
        if (overdue.Count > 0)
            parts.Add("пора: " + List(overdue));

        var soon = Maintenance
            .Where(m => m.Due == MaintenanceDue.Soon)
            .Select(m => Lower(m.Item.Name))
            .ToList();
        if (soon.Count > 0)
            parts.Add("скоро: " + List(soon));

        var open = Recommendations.Where(r => r.IsOpen).ToList();
        string List(List<string> names)
            => string.Join(", ", names.Take(3)) + (names.Count > 3 ? $" и ещё {names.Count - 3}" : "");
        string Short(string text) => text.Length > 48 ? text[..47].TrimEnd() + "…" : text;

        if (open.Count > 0)
            parts.Add("рекомендовали: «" + Short(open[0].Text) + "»"
                + (open.Count > 1 ? $" и ещё {open.Count - 1}" : ""));

        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>The first letter in lower case, so a name fits behind "пора:" — but only
    /// when it is an ordinary noun: an abbreviation keeps its capitals.</summary>
    private static string Lower(string name) =>
        name.Length > 1 && char.IsUpper(name[0]) && !char.IsUpper(name[1])
            ? char.ToLowerInvariant(name[0]) + name[1..]
            : name;
}
