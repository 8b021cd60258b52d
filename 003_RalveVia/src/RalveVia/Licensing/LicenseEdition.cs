namespace VelvoRix.Licensing;

/// <summary>Редакция лицензии.</summary>
public enum LicenseEdition
{
    /// <summary>Один компьютер.</summary>
    Solo,
    /// <summary>«Мульти».</summary>
    Multi
}
