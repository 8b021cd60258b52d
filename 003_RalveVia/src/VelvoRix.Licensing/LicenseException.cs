namespace VelvoRix.Licensing;

/// <summary>
/// Лицензия не прошла проверку.
/// </summary>
public sealed class LicenseException : Exception
{
    public LicenseException(string message) : base(message)
    {
    }
}
