namespace VelvoRix.Licensing;

/// <summary>
/// Что считать мультилицензией, а что соло-лицензией.
/// </summary>
public static class Editions
{
    /// <summary>
    /// Сотрудников в соло-лицензии - не больше двух.
    /// </summary>
    public const int SoloStaff = 2;

    /// <summary>
    /// По флагу «лицензия частная»: частная - соло, иначе мульти.
    /// </summary>
    public static LicenseEdition For(bool isPrivate) => isPrivate ? LicenseEdition.Solo : LicenseEdition.Multi;
}
