namespace VelvoRix.Services.Orders;

/// <summary>
/// Раскладка записей по колонкам: пересекающиеся по времени записи встают рядом,
/// а не друг поверх друга.
/// </summary>
public static class AppointmentLayout
{
    /// <summary>
    /// Раскладывает записи, заданные началом и концом, по колонкам внутри групп
    /// пересекающихся записей.
    /// </summary>
    public static IReadOnlyList<Slot> Arrange(IReadOnlyList<(DateTime Start, DateTime End)> items)
    {
        var order = Enumerable.Range(0, items.Count)
            .OrderBy(i => items[i].Start).ThenBy(i => items[i].End).ToList();

        var lane = new int[items.Count];
        var lanes = new int[items.Count];
        var group = new List<int>();
        var laneEnds = new List<DateTime>();
        var groupEnd = DateTime.MinValue;

        void closeGroup()
        {
            foreach (var i in group) lanes[i] = laneEnds.Count;
            group.Clear();
            laneEnds.Clear();
        }

        foreach (var i in order)
        {
            if (group.Count > 0 && items[i].Start >= groupEnd) closeGroup();

            // Колонка считается свободной и если запись закончилась ровно в начале новой —
            // встык записи в одно место допустимы, и они не должны съезжать вбок.
            var free = laneEnds.FindIndex(end => end <= items[i].Start);
            if (free < 0)
            {
                free = laneEnds.Count;
                laneEnds.Add(items[i].End);
            }
            else laneEnds[free] = items[i].End;

            lane[i] = free;
            group.Add(i);
            groupEnd = group.Count == 1 || items[i].End > groupEnd ? items[i].End : groupEnd;
        }
        closeGroup();

        // Раскладка — для каждой записи: её колонка, всего колонок в группе и записи,
        // которые она перекрывает.
        return Enumerable.Range(0, items.Count)
            .Select(i => new Slot(lane[i], lanes[i],
                Enumerable.Range(0, items.Count)
                    .Where(j => j != i && items[j].Start < items[i].End && items[i].Start < items[j].End)
                    .ToList()))
            .ToList();
    }

    public sealed record Slot(int Lane, int Lanes, IReadOnlyList<int> OverlapsWith);
}
