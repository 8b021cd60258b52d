namespace VelvoRix.Services.Orders;

/// <summary>Вид строки сводки смены (<see cref="BriefItem"/>).</summary>
public enum BriefKind
{
    /// <summary>Срок выдачи сегодня или уже прошёл.</summary>
    Due,
    /// <summary>Оплачен, ждёт выдачи.</summary>
    Paid,
    /// <summary>Доставка от поставщика: срок сегодня или прошёл.</summary>
    Delivery,
    /// <summary>Поставщик отменил запчасть, новый заказ не сделан.</summary>
    PartCancelled,
    /// <summary>Пришли зарезервированные запчасти.</summary>
    PartsArrived,
    /// <summary>Пропущенный звонок клиента, не перезвонили.</summary>
    MissedCall,
    /// <summary>Клиент написал в мессенджер.</summary>
    Message,
    /// <summary>Товар на складе кончается.</summary>
    LowStock,
    /// <summary>Не оплачен.</summary>
    Unpaid,
}
