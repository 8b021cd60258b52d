using System.Security.Cryptography;
using System.Text.Json;

namespace VelvoRix.Phone.Contracts;

/// <summary>Общее для ПК и телефона: JSON связи и отпечаток сертификата ПК.</summary>
public static class PhoneProtocol
{
    /// <summary>Настройки JSON связи — те же, что у <see cref="PhoneJsonContext"/>.</summary>
    public static JsonSerializerOptions Json => PhoneJsonContext.Default.Options;

    /// <summary>Отпечаток сертификата (SHA-256, строчный hex): телефон сверяет по нему ПК.</summary>
    public static string Fingerprint(byte[] certificate) => Convert.ToHexStringLower(SHA256.HashData(certificate));
}
