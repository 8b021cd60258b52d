/*
 * Tests LicenseService on a fresh CoreHost. The trial counts down over the test clock, and once it
 * ends LicenseGate refuses writes; turning the clock back does not restart it. ApplyAsync rejects
 * empty text, non-key text and keys not signed by the vendor, and leaves the trial with no key.
 */
using System.Security.Cryptography;
using System.Text;
using VelvoRix.Data;
using VelvoRix.Licensing;
using VelvoRix.Services;
using VelvoRix.Services.Licensing;

namespace VelvoRix.Tests.Core;

public sealed class LicenseTests
{
    [Fact]
    public async Task New_base_runs_the_trial_for_its_days_then_only_shows()
    {
        await using var host = await new CoreHost().StartAsync();
        var license = host.Get<LicenseService>();
        var start = DateOnly.FromDateTime(host.Clock.Now);

        var first = await license.RefreshAsync();
        // Right after start, the full number of trial days is left.
        Assert.Equal((LicenseStatus.Trial, LicenseService.TrialDays), (first.Status, first.TrialDaysLeft));

        host.Clock.Now = host.Clock.Now.AddDays(LicenseService.TrialDays - 1);
        var last = await license.RefreshAsync();
        // The trial counts days inclusively: the day TrialDays − 1 after the start is the last
        // one, with one day left and that date as the end.
        Assert.Equal((LicenseStatus.Trial, 1, start.AddDays(LicenseService.TrialDays - 1)), (last.Status, last.TrialDaysLeft, last.TrialEnds));
        // A null Refusal means the gate still lets writes through.
        Assert.Null(host.Get<LicenseGate>().Refusal);

        host.Clock.Now = host.Clock.Now.AddDays(1);
        Assert.False((await license.RefreshAsync()).CanWrite);
        Assert.NotNull(host.Get<LicenseGate>().Refusal);

        // Часы назад — пробный период не возвращается.
        host.Clock.Now = host.Clock.Now.AddDays(-10);
        Assert.Equal(LicenseStatus.TrialOver, (await license.RefreshAsync()).Status);
    }

    [Theory]
    [InlineData("", "пустой")]
    [InlineData("просто текст", "не ключ")]
    [InlineData("e30.AAAA", "не подписан")]
    [InlineData(null, "не подписан")]
    public async Task Key_not_signed_by_the_vendor_is_refused(string? text, string why)
    {
        await using var host = await new CoreHost().StartAsync();
        var license = host.Get<LicenseService>();

        var refused = await Assert.ThrowsAsync<ServiceException>(() => license.ApplyAsync(text ?? Forged()));

        Assert.Contains(why, refused.Message);
        // A refused key leaves Current in place with Trial status and no key.
        Assert.Equal((LicenseStatus.Trial, null), (license.Current!.Status, license.Current.Key));
    }

    /// <summary>Ключ в формате продавца, но подписанный не им.</summary>
    private static string Forged()
    {
        // Builds a key body in the vendor's JSON shape and signs it with a freshly generated P-256
        // key, giving base64(body) "." base64(signature); the signature cannot verify against the
        // vendor's public key.
        var body = Encoding.UTF8.GetBytes(
            """{"number":1,"edition":"Multi","pcCode":"AAAA-AAAA-AAAA-AAAA","email":"a@b.ru","phone":"","organization":"","issuedOn":"2026-01-01","until":null}""");
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Convert.ToBase64String(body) + "." + Convert.ToBase64String(other.SignData(body, HashAlgorithmName.SHA256));
    }
}
