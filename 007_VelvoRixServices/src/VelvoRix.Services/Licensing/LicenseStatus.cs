namespace VelvoRix.Services.Licensing;

/// <summary>Состояние лицензии рабочего места.</summary>
public enum LicenseStatus
{
    /// <summary>Пробный период идёт.</summary>
    Trial,
    /// <summary>Пробный период закончился, ключа нет.</summary>
    TrialOver,
    /// <summary>Работает по ключу.</summary>
    Active,
    /// <summary>Ключ выдан для другого компьютера, идут дни переноса.</summary>
    Moving,
    /// <summary>Срок ключа закончился.</summary>
    Ended,
    /// <summary>Ключ не подходит к этому компьютеру или к реквизитам.</summary>
    Misfit,
}
