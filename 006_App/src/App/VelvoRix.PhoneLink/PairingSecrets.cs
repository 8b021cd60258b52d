using System;
using System.Security.Cryptography;
using System.Text;
using VelvoRix.Data;

namespace VelvoRix.PhoneLink;

/// <summary>
/// Секрет живой сессии спарки. Живёт только в памяти, ограничен сроком и числом ошибок, годен на одно предъявление.
/// </summary>
public sealed class PairingSecrets(IClock clock)
{
    /// <summary>Сколько живёт выданный секрет.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
    private const int MaxFailures = 5;

    private readonly System.Threading.Lock _lock = new();
    private string? _secret;
    private DateTime _expires;
    private int _failures;

    /// <summary>Новый секрет; прежний перестаёт действовать.</summary>
    public string Issue()
    {
        lock (_lock)
        {
            _secret = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            _expires = clock.Now + Lifetime;
            _failures = 0;
            return _secret;
        }
    }

    /// <summary>Возможна ли спарка сейчас.</summary>
    public bool IsPending { get { lock (_lock) return _secret != null && clock.Now < _expires; } }

    /// <summary>Спарка отменена: секрет гибнет.</summary>
    public void Cancel() { lock (_lock) _secret = null; }

    /// <summary>Верен ли секрет; верный гасится, пять ошибок тоже гасят его.</summary>
    public bool TryConsume(string? secret)
    {
        lock (_lock)
        {
            if (_secret == null || clock.Now >= _expires || secret == null) return false;
            if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(secret), Encoding.ASCII.GetBytes(_secret)))
            {
                if (++_failures >= MaxFailures) _secret = null;
                return false;
            }
            _secret = null;
            return true;
        }
    }
}
