/*
 * Tests backups through a started CoreHost and its test clock: a daily copy is made at most once
 * per clock day, and restoring it rolls the base back while leaving a before-restore copy. A
 * copy's kind is also read back from its file name.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.Tests.Core;

public sealed class BackupTests
{
    [Fact]
    public async Task Daily_copy_is_made_once_a_day_and_restores_the_base()
    {
        await using var host = await new CoreHost().StartAsync();
        var backups = host.Get<BackupService>();
        var organizations = host.Get<OrganizationService>();

        var daily = await backups.EnsureDailyAsync();
        Assert.NotNull(daily);
        // A second call on the same clock day returns null, meaning no new copy is made.
        Assert.Null(await backups.EnsureDailyAsync());

        await organizations.SaveAsync(new Organization { IsPrivate = true, Name = "Гараж", OwnerName = "Иванов Иван", Phone = "+79000000000" });
        // The organization is saved after the daily copy, so restoring that copy must remove it
        // again.
        await backups.RestoreAsync(daily.LocalPath);

        Assert.Null(await organizations.GetAsync());
        // The restore adds a BeforeRestore copy beside the daily one; Order sorts by enum value so
        // the list order does not matter.
        Assert.Equal([BackupKind.Daily, BackupKind.BeforeRestore], backups.List().Select(b => b.Kind).Order());
        // Moving the test clock one day ahead makes the next call create a daily copy again.
        host.Clock.Now = host.Clock.Now.AddDays(1);
        Assert.NotNull(await backups.EnsureDailyAsync());
    }

    [Theory]
    [InlineData("velvorix_2026-03-02_09-00-00_daily.db", BackupKind.Daily)]
    [InlineData("velvorix_2026-03-02_09-00-00_before-app-update-2.db", BackupKind.PreUpdate)]
    [InlineData("velvorix_2026-03-02_09-00-00_unknown.db", null)]
    [InlineData("notes.db", null)]
    public void Copy_is_known_by_its_file_name(string name, BackupKind? kind) =>
        Assert.Equal(kind, BackupService.ParseName(name)?.Kind);
}
