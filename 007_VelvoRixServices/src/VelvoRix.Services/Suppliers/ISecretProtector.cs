namespace VelvoRix.Services.Suppliers;

/// <summary>Защита секретов (ключи API, токены) перед записью в базу.</summary>
public interface ISecretProtector
{
    /// <summary>Защищённое значение для записи.</summary>
    string Protect(string secret);

    /// <summary>Исходный секрет; не прочитать (чужой формат, другой компьютер или пользователь) — null.</summary>
    string? Unprotect(string stored);
}
