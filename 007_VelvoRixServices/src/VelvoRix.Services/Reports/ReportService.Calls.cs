/*
 * Builds a phone-call report for a date range: either the counted calls grouped by day, or only
 * the missed calls that were never followed up. It loads calls a bit past the range so that a
 * missed call near the end can still be matched to a later contact.
 */
using Microsoft.EntityFrameworkCore;

using VelvoRix.Data;

using VelvoRix.Data.Entities;



namespace VelvoRix.Services.Reports;



public sealed partial class ReportService

{

    public async System.Threading.Tasks.Task<ReportTable> CallsByPeriodAsync(System.DateTime from, System.DateTime to, bool lostOnly)

    {

        {

            var (start, end) = Range(from, to);
            System.Collections.Generic.List<VelvoRix.Data.Entities.PhoneCall> calls;

            await using (var db = await _dbFactory.CreateDbContextAsync())

            {

                calls = await db.PhoneCalls.AsNoTracking()

                    .Include(c => c.Client).Include(c => c.Employee)

                    .Where(c => c.StartedAt >= start && c.StartedAt < end + LaterContact)

                    .OrderBy(c => c.StartedAt).ThenBy(c => c.Id)
                    .ToListAsync();

            }

            // Keeps only in-range calls that either lasted some time or were missed, so answered
            // zero-second calls drop out.
            var reportCalls = calls.Where(c => c.StartedAt < end && (c.DurationSeconds > 0 || c.Missed)).ToList();

            var contacts = reportCalls.Where(c => c.Missed)

                .ToDictionary(c => c.Id, c => Contact(c, calls));
            // A missed call is lost when no later contact was found, or when that contact started
            // more than CallBackWindow after it.
            System.Func<VelvoRix.Data.Entities.PhoneCall, bool> lost = c => contacts[c.Id] is not { } k || k.StartedAt - c.StartedAt > CallLogService.CallBackWindow;

            return lostOnly

                ? LostCalls(from, to, reportCalls.Where(c => c.Missed && lost(c)).ToList(), contacts)

                : CallsByDay(from, to, reportCalls, lost);
        }

    }

}
