using Microsoft.EntityFrameworkCore;

using VelvoRix.Data;

using VelvoRix.Data.Entities;



namespace VelvoRix.Services.Reports;



public sealed partial class ReportService

{

    public async System.Threading.Tasks.Task<ReportTable> CallsByPeriodAsync(System.DateTime from, System.DateTime to, bool lostOnly)

    {

        {

            global::System.ValueTuple<System.DateTime, System.DateTime> _tuple_19 = Range(from, to);

            var start = _tuple_19.Item1;

            var end = _tuple_19.Item2;
            System.Collections.Generic.List<VelvoRix.Data.Entities.PhoneCall> calls;

            ReportTable result;

            await using (var db = await _dbFactory.CreateDbContextAsync())

            {

                calls = await db.PhoneCalls.AsNoTracking()

                    .Include(c => c.Client).Include(c => c.Employee)

                    .Where(c => c.StartedAt >= start && c.StartedAt < end + LaterContact)

                    .OrderBy(c => c.StartedAt).ThenBy(c => c.Id)
                    .ToListAsync();

            }

            var reportCalls = calls.Where(c => c.StartedAt < end && (c.DurationSeconds > 0 || c.Missed)).ToList();

            var contacts = reportCalls.Where(c => c.Missed)

                .ToDictionary(c => c.Id, c => Contact(c, calls));
            System.Func<VelvoRix.Data.Entities.PhoneCall, bool> lost = c => contacts[c.Id] is not { } k || k.StartedAt - c.StartedAt > System.TimeSpan.FromMinutes(30);

            result = lostOnly

                ? LostCalls(from, to, reportCalls.Where(c => c.Missed && lost(c)).ToList(), contacts)

                : CallsByDay(from, to, reportCalls, lost);

            return result;
        }

    }

}
