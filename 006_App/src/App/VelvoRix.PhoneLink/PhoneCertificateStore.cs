using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using VelvoRix.Phone.Contracts;
using VelvoRix.Services;
using VelvoRix.Services.Suppliers;

namespace VelvoRix.PhoneLink;

/// <summary>
/// Сертификат ПК для связи с телефонами: создаётся один раз и хранится в настройках зашифрованным.
/// </summary>
public sealed class PhoneCertificateStore(SettingsService settings, ISecretProtector protector)
{
    /// <summary>Ключ сертификата, созданного до учёта по ПК.</summary>
    public const string EarlierKey = "Phone.Certificate";

    /// <summary>Свой сертификат; если его нет — перенимает прежний, иначе создаёт новый.</summary>
    public async Task<X509Certificate2> GetOrCreateAsync()
    {
        if (await LoadAsync("Phone.PcCertificate") is { } cert) return cert;
        // Прежний сертификат уже знаком телефонам: переносим его под свой ключ.
        if (await LoadAsync(EarlierKey) is { } earlier)
        {
            await settings.SetAsync("Phone.PcCertificate", await settings.GetAsync(EarlierKey));
            return earlier;
        }
        var pkcs12 = Create();
        // Хранится зашифрованным, иначе любая копия базы принесёт закрытый ключ с собой.
        await settings.SetAsync("Phone.PcCertificate", protector.Protect(Convert.ToBase64String(pkcs12)));
        return X509CertificateLoader.LoadPkcs12(pkcs12, null, X509KeyStorageFlags.DefaultKeySet, null);
    }

    /// <summary>Сохранился ли прежний сертификат.</summary>
    public async Task<bool> MadeEarlierAsync()
    {
        using X509Certificate2? cert = await LoadAsync(EarlierKey);
        return cert != null;
    }

    private async Task<X509Certificate2?> LoadAsync(string key)
    {
        if (await settings.GetAsync(key) is not { } held || protector.Unprotect(held) is not { } pkcs12) return null;
        try { return X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(pkcs12), null, X509KeyStorageFlags.DefaultKeySet, null); }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException) { return null; }
    }

    /// <summary>Самоподписанный RSA-2048 для TLS-сервера, на 30 лет.</summary>
    private static byte[] Create()
    {
        using var key = System.Security.Cryptography.RSA.Create(2048);
        var request = new CertificateRequest("CN=VelvoRix", key, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1")], false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("velvorix.local");
        request.CertificateExtensions.Add(san.Build());
        // Начало действия на сутки назад — на случай расхождения часов.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(30));
        return certificate.Export(X509ContentType.Pfx);
    }

    public static string FingerprintOf(X509Certificate2 certificate) => PhoneProtocol.Fingerprint(certificate.RawData);
}
