using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;

namespace VelvoRix.Services;

/// <summary>
/// Шкала наценки — пороги «закупка от» с процентом.
/// У каждого порога своё округление: запчасти с разными закупками по-разному
/// «подтягиваются» до своей границы. Крайние пороги открытые — любая цена
/// попадает в нижний или верхний.
/// </summary>
public sealed class MarkupService
{
    private readonly IDbContextFactory<AppDbContext> _db;
    private readonly GrantService _grants;

    public MarkupService(IDbContextFactory<AppDbContext> dbFactory, GrantService grants)
    {
        _db = dbFactory;
        _grants = grants;
    }

    /// <summary>Готовые варианты округления цены продажи.</summary>
    public static readonly IReadOnlyList<(long Step, string Label)> RoundingSteps =
    [
        (1, "до копейки"),
        (100, "до 1 ₽"),
        (500, "до 5 ₽"),
        (1000, "до 10 ₽"),
        (5000, "до 50 ₽"),
        (10000, "до 100 ₽")
    ];

    /// <summary>
    /// Rows come back sorted by threshold ascending, and the scale is shown in that order.
    /// </summary>
    public async Task<List<MarkupRule>> GetRulesAsync()
    {
        await using var db = await _db.CreateDbContextAsync();
        return await db.MarkupRules.AsNoTracking()
            .OrderBy(r => r.FromPrice)
            .ToListAsync();
    }

    /// <summary>Сохранить строку шкалы (<c>ManageDocuments</c>): новая или правка.
    /// Двух строк с одинаковым порогом быть не может.</summary>
    public async Task SaveRuleAsync(int id, long fromPrice, decimal percent, long roundTo)
    {
        await _grants.DemandAsync(Grant.Markup, "менять шкалу наценки");

        // Amounts are whole kopecks, as the rounding steps show: 100 is 1 ₽.
        if (fromPrice < 0)
        {
            throw new ServiceException("Сумма «закупка от» не может быть отрицательной.");
        }
        if (percent < 0 || percent > 1000)
        {
            throw new ServiceException("Наценка — от 0 до 1000 %.");
        }
        // Only the listed steps are accepted, so a step is always 1 or more for rows saved here.
        if (RoundingSteps.All(s => s.Step != roundTo))
        {
            throw new ServiceException("Выберите округление из списка.");
        }

        await using var db = await _db.CreateDbContextAsync();
        // The row being edited is excluded. A new row has id 0, so it is checked against every
        // existing row.
        if (await db.MarkupRules.AnyAsync(r => r.Id != id && r.FromPrice == fromPrice))
        {
            throw new ServiceException($"Строка «от {Money.FormatRub(fromPrice)}» уже есть в шкале.");
        }

        // An id of 0 creates a row; any other id must already exist.
        var rule = id == 0
            ? db.MarkupRules.Add(new MarkupRule()).Entity
            : await db.MarkupRules.FindAsync(id)
                ?? throw new ServiceException("Строка шкалы не найдена.");
        rule.FromPrice = fromPrice;
        rule.Percent = percent;
        rule.RoundTo = roundTo;
        await db.SaveChangesAsync();
    }

    /// <summary>Удалить строку шкалы.</summary>
    public async Task DeleteRuleAsync(int id)
    {
        await _grants.DemandAsync(Grant.Markup, "менять шкалу наценки");

        await using var db = await _db.CreateDbContextAsync();
        var rule = await db.MarkupRules.FindAsync(id)
            ?? throw new ServiceException("Строка шкалы не найдена.");
        db.MarkupRules.Remove(rule);
        await db.SaveChangesAsync();
    }

    /// <summary>Цена продажи для закупочной по текущей шкале: наценка, округлённая
    /// вверх до шага ступени. При пустой шкале — закупочная цена без наценки.</summary>
    public async Task<long> SalePriceAsync(long purchasePrice)
        => SalePrice(purchasePrice, await GetRulesAsync());

    /// <summary>Цена продажи по заданной шкале — та же формула, отдельно от БД:
    /// чтобы считать по ещё не сохранённой шкале.</summary>
    public static long SalePrice(long purchasePrice, IReadOnlyCollection<MarkupRule> rules)
    {
        // Picks the highest threshold not above the purchase price. A price below every threshold
        // takes the lowest row, so the bottom of the scale is open. With rows 1000 → 30 % and 5000
        // → 20 %, a price of 500 takes 30 %.
        var rule = rules.Where(r => r.FromPrice <= purchasePrice).MaxBy(r => r.FromPrice)
                   ?? rules.MinBy(r => r.FromPrice);
        if (rule is null)
        {
            return purchasePrice;
        }

        var raw = purchasePrice * (1m + rule.Percent / 100m);
        // Guards against a zero or negative RoundTo in a scale that has not been saved yet, which
        // would divide by zero.
        var step = Math.Max(1, rule.RoundTo);
        // Rounds up to the step. 1234 at 30 % gives 1604.2; with a step of 100 that is 17 × 100 =
        // 1700.
        return (long)(Math.Ceiling(raw / step) * step);
    }
}
