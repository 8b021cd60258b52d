using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.PhoneLink;

/// <summary>Телефоны: пара ПК↔устройство.</summary>
public sealed class PhoneDeviceService(IDbContextFactory<AppDbContext> dbFactory, IClock clock, ThisPc pc, AppPaths paths, PhoneCertificateStore certificates)
{
    private IQueryable<PhoneDevice> Mine(AppDbContext db) =>
        paths.IsServerBase ? db.PhoneDevices.Where(d => d.Pc == pc.Name) : db.PhoneDevices;

    /// <summary>Спарка, которую видит клиент, — последняя непогашенная.</summary>
    public async Task<PhoneDevice?> ActiveAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await Mine(db).AsNoTracking()
            .Where(d => d.RevokedAt == null)
            .OrderByDescending(d => d.PairedAt)
            .FirstOrDefaultAsync();
    }

    /// <summary>Непогашенные спарки других ПК. Не на серверной базе — пустой список.</summary>
    public async Task<List<PhoneDevice>> OthersAsync()
    {
        if (!paths.IsServerBase) return [];
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.PhoneDevices.AsNoTracking().Where(d => d.RevokedAt == null && d.Pc != pc.Name)
            .OrderBy(d => d.Pc).ThenBy(d => d.PairedAt).ToListAsync();
    }

    /// <summary>Спарки без хозяина — появились до учёта по ПК. На серверной базе их забирает только ПК, у которого остался прежний сертификат.</summary>
    public async Task ClaimEarlierAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var earlier = db.PhoneDevices.Where(d => d.Pc == "" && d.RevokedAt == null);
        if (await earlier.AnyAsync()
            && (!paths.IsServerBase || await certificates.MadeEarlierAsync()))
            await earlier.ExecuteUpdateAsync(s => s.SetProperty(d => d.Pc, pc.Name));
    }

    /// <summary>
    /// Спарка ПК: погасить все свои старые и выдать новую спарку и токен; токен видим один раз.
    /// </summary>
    public async Task<(PhoneDevice Device, string Token)> PairAsync(string name)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var now = clock.Now;
        foreach (var old in await Mine(db).Where(d => d.RevokedAt == null).ToListAsync())
            old.RevokedAt = now;

        var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var device = new PhoneDevice
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Телефон" : name.Trim()[..Math.Min(name.Trim().Length, 100)],
            Pc = pc.Name,
            TokenHash = Hash(token),
            PairedAt = now,
            LastSeenAt = now,
        };
        db.PhoneDevices.Add(device);
        await db.SaveChangesAsync();
        return (device, token);
    }

    /// <summary>Погасить непогашенные спарки этого ПК.</summary>
    public async Task RevokeAsync()
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        foreach (var device in await Mine(db).Where(d => d.RevokedAt == null).ToListAsync())
            device.RevokedAt = clock.Now;
        await db.SaveChangesAsync();
    }

    /// <summary>Устройство по токену; не своя (другой ПК) и погашенная — отказ.</summary>
    public async Task<PhoneDevice?> FindAsync(string token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var hash = Hash(token);
        await using var db = await dbFactory.CreateDbContextAsync();
        return await Mine(db).AsNoTracking().FirstOrDefaultAsync(d => d.TokenHash == hash && d.RevokedAt == null);
    }

    public async Task TouchAsync(int id)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        await db.PhoneDevices.Where(d => d.Id == id).ExecuteUpdateAsync(s => s.SetProperty(d => d.LastSeenAt, clock.Now));
    }

    /// <summary>Не хранить токен: в базе хранится только SHA-256.</summary>
    internal static string Hash(string token) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token)));
}
