using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Reports;

public sealed partial class ReportService
{
    /// <summary>Загрузка: записи и рабочие часы каждого поста за период.</summary>
    public async Task<ReportTable> PostLoadAsync(DateTime from, DateTime to)
    {
        var (start, end) = Range(from, to);
        var hours = await _hours.GetAsync();

        await using var db = await _dbFactory.CreateDbContextAsync();
        // Записи с запасом на день до начала периода — смена, начавшаяся в предыдущий
        // день, может переходить в период. Дальше фильтруем по факту пересечения.
        var appointments = (await db.Appointments.AsNoTracking()
                .Where(a => !a.IsCanceled && a.Start < end
                    && a.Start >= start.AddDays(-1))
                .ToListAsync())
            .Where(a => a.End > start && a.Start < end).ToList();
        // В отчёт идут активные посты и архивные, на которые есть записи за период.
        // Архив читается без фильтра, чтобы записи прошлых периодов на архивированный пост остались в отчёте.
        var posts = (await db.Posts.AsNoTracking().IgnoreQueryFilters().ToListAsync())
            .Where(p => p.IsActive || appointments.Any(a => a.PostId == p.Id))
            .OrderBy(p => !p.IsActive)
            .ThenBy(p => p.SortOrder)
            .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

        // Минуты записи, попадающие в период.
        double MinutesIn(Appointment a) =>
            ((a.End < end ? a.End : end) - (a.Start > start ? a.Start : start)).TotalMinutes;

        var workingMinutes = 0d;
        // Each day adds its own opening hours. Days off and days where close is not after open add
        // nothing.
        for (var day = start; day < end; day = day.AddDays(1))
        {
            var schedule = hours.For(day);
            if (schedule is { IsWorking: true } && schedule.Close > schedule.Open)
                workingMinutes += (schedule.Close - schedule.Open).TotalMinutes;
        }

        var report = new ReportTable("Загрузка постов", Period(from, to),
            new ReportColumn("Пост", ReportColumnKind.Text),
            new ReportColumn("Записей", ReportColumnKind.Number),
            new ReportColumn("Оформлено в наряд", ReportColumnKind.Number),
            new ReportColumn("Часов по записям", ReportColumnKind.Hours),
            new ReportColumn("Рабочих часов", ReportColumnKind.Hours),
            new ReportColumn("Загрузка", ReportColumnKind.Percent));

        foreach (var post in posts)
        {
            var mine = appointments.Where(a => a.PostId == post.Id).ToList();
            // Only the part of each appointment inside the period counts. An overnight booking
            // from the day before adds just its in-period minutes.
            var minutes = mine.Sum(MinutesIn);
            report.Add(post.Name, mine.Count, mine.Count(a => a.WorkOrderId != null),
                Hours(minutes), Hours(workingMinutes), Percent(minutes, workingMinutes));
        }

        // Only appointments on listed posts are summed, so this matches the rows above.
        var total = appointments.Where(a => posts.Any(p => p.Id == a.PostId)).Sum(MinutesIn);
        // Capacity is working time times the number of posts: 3 posts × 160 h gives 480 h. Percent
        // returns null when there are no working minutes.
        report.AddTotals("Итого", report.Sum(1), report.Sum(2),
            Hours(total), Hours(workingMinutes * posts.Count), Percent(total, workingMinutes * posts.Count));
        report.Notes.Add("Рабочие часы — часы работы сервиса (Настройки → Запись) за каждый день "
            + "периода. Отменённые записи не учитываются; пересекающиеся записи на одном посту "
            + "считаются обе, поэтому загрузка может быть больше 100 %.");
        return report;
    }

}
