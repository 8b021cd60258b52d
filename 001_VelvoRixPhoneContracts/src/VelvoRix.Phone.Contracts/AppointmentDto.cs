using System;

namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Properties declared below the constructor are set only through an object initializer. A record
/// built from the constructor alone gets PostId 0, EmployeeId null, CarId null, Version 0 and
/// Editable false, so the version check is skipped and the appointment reads as not editable.
/// Equality and with-copies include these init properties too.
/// </summary>
public sealed record AppointmentDto(
    int Id,
    DateTime Start,
    int DurationMinutes,
    string? Post,
    string? Client,
    /// <summary>Телефон клиента: кликабелен — звонок/мессенджер.</summary>
    string? Phone,
    string? Car,
    string? Plate,
    string? Reason,
    string? Employee,
    int? ClientId,
    /// <summary>Разыграна ли запись в наряд. Выставлена — запись уже не
    /// перемещается: двигать придётся сам наряд на сайте. Повторная передача
    /// наряда запись не перетрёт.</summary>
    int? WorkOrderId)
{
    /// <summary>Пост, к которому привязана запись. Перенос идёт по посту и
    /// смещению в минутах от начала дня: так телефон двигает запись, не
    /// переводя её в выбор времени и часовой пояс. 0 — запись без поста.</summary>
    public int PostId { get; init; }

    /// <summary>Исполнитель записи (id) для переноса; null — без исполнителя.</summary>
    public int? EmployeeId { get; init; }

    /// <summary>Машина клиента (id) записи. Для удаления в корзину строгиций:
    /// сайт IgnoreAppointment требует carId той же машины, что у записи, и
    /// корректное — id машины надёжнее имени в списке.</summary>
    public int? CarId { get; init; }

    /// <summary>Счётчик изменений записи, как у строки в БД (СУБД).
    /// Сайт трогает запись только если версия совпадает с прочитанной:
    /// параллельный перенос не перетирает друг друга молча, о чём отказ
    /// показывает в HTTP 409 с ErrorDto (Code "stale", §1.5). 0 — неизвестна
    /// (записи, прочитанные сайтом напрямую), сверка тогда не идёт.</summary>
    public int Version { get; init; }

    /// <summary>Запись изменяема до её разыгровки и до конца исполнения.
    /// Цвет и стирание решаются по этому полю, ни по каким полям записи:
    /// записанных разыгровкой — 0.</summary>
    public bool Editable { get; init; }
}
