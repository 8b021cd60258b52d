namespace VelvoRix.Services;

/// <summary>По какому случаю сделана копия базы.</summary>
public enum BackupKind
{
    Daily,
    Manual,
    Exit,
    PreUpdate,
    BeforeImport,
    BeforeServer,
    /// <summary>
    /// BaseCleaner creates a copy of this kind before it erases anything.
    /// </summary>
    BeforeCleanup,
    BeforeRestore,
}
