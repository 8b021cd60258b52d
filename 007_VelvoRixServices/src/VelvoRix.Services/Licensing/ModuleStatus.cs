namespace VelvoRix.Services.Licensing;

/// <summary>Состояние дополнения на сегодня.</summary>
public enum ModuleStatus
{
    /// <summary>Подключено ключом.</summary>
    Active,
    /// <summary>Работает в пробный период программы.</summary>
    ProgramTrial,
    /// <summary>Идёт своя проба дополнения.</summary>
    Trial,
    /// <summary>Своя проба закончилась.</summary>
    TrialOver,
    /// <summary>Не подключено.</summary>
    Absent,
}
