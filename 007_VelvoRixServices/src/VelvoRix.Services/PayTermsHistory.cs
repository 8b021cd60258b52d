using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services;

/// Условия оплаты идут чередой: с какого-то дня действуют такие, потом стали
/// другие. Расчётный период рвётся на отрезки по тем же датам и
/// каждый считается по действовавшим тогда условиям — иначе начисления
/// переписались бы задним числом.
public sealed class PayTermsHistory
{
    private readonly IReadOnlyDictionary<int, IReadOnlyList<(DateTime? Since, SalaryTerms Terms)>> rows;

    public PayTermsHistory(IReadOnlyDictionary<int, IReadOnlyList<(DateTime? Since, SalaryTerms Terms)>> rows) =>
        this.rows = rows;

    internal static string Pack(SalaryTerms terms) => JsonSerializer.Serialize(terms, Json);

    internal static SalaryTerms Unpack(string json) => JsonSerializer.Deserialize<SalaryTerms>(json, Json)!;

    public static async Task<PayTermsHistory> LoadAsync(AppDbContext db)
    {
        var all = await db.PayTerms.AsNoTracking().ToListAsync();
        return new PayTermsHistory(all.GroupBy(r => r.EmployeeId).ToDictionary(
            g => g.Key,
            g => (IReadOnlyList<(DateTime?, SalaryTerms)>)g
                .OrderBy(r => r.Since ?? DateTime.MinValue).ThenBy(r => r.Id)
                .Select(r => ((DateTime?)r.Since, Unpack(r.Terms))).ToList()));
    }

    /// Что действовало в день <paramref name="day"/>: последние условия,
    /// введённые не позднее него. До первой записи — первые по порядку,
    /// а если записей нет вовсе — сегодняшние из карточки.
    public SalaryTerms On(Employee employee, DateTime day)
    {
        if (!rows.TryGetValue(employee.Id, out var line) || line.Count == 0) return SalaryTerms.Of(employee);

        var current = line[0].Terms;
        foreach (var (since, terms) in line)
            if (since is null || since.Value.Date <= day.Date)
                current = terms;
        return current;
    }

    /// Дни, с которых условия менялись: на тех границах расчётный период рвётся.
    public IEnumerable<DateTime> ChangesWithin(int employeeId, DateTime from, DateTime to) =>
        rows.TryGetValue(employeeId, out var line)
            ? line.Where(r => r.Since is { } d && d.Date > from.Date && d.Date <= to.Date)
                  .Select(r => r.Since!.Value.Date).Distinct().Order()
            : [];

    internal static async Task ChangeAsync(AppDbContext db, int employeeId,
        SalaryTerms was, SalaryTerms now, DateTime since)
    {
        if (was == now) return;

        var planned = await db.PayTerms.Where(r => r.EmployeeId == employeeId).ToListAsync();
        if (planned.Count == 0)
        {
            // До первой записи действовало то, что стояло в карточке.
            db.PayTerms.Add(new PayTerms { EmployeeId = employeeId, Since = null, Terms = Pack(was), Text = was.Describe() });
        }

        // Записи с этого же дня и позже замещаются новой.
        foreach (var restated in planned.Where(r => r.Since is { } d && d.Date >= since.Date))
            db.PayTerms.Remove(restated);

        db.PayTerms.Add(new PayTerms { EmployeeId = employeeId, Since = since.Date, Terms = Pack(now), Text = now.Describe() });
    }

    private static readonly JsonSerializerOptions Json = new();
}
