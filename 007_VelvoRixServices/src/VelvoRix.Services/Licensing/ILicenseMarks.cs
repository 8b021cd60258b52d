namespace VelvoRix.Services.Licensing;

/// <summary>
/// Метки лицензии вне базы: начало пробы, последний день работы, перенос ключа, самый новый ключ
/// и начало пробы каждого дополнения.
/// </summary>
public interface ILicenseMarks
{
    DateOnly? TrialStart { get; set; }

    DateOnly? LastSeen { get; set; }

    /// <summary>Перенос ключа: «код компьютера|день».</summary>
    string? Move { get; set; }

    /// <summary>Самый новый ключ: «лицензия|версия|день выдачи».</summary>
    string? Newest { get; set; }

    DateOnly? GetModuleTrial(string module);

    void SetModuleTrial(string module, DateOnly day);
}
