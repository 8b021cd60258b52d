namespace VelvoRix.App.ViewModels;

/// <summary>Колонка почасового календаря: пост или сотрудник-исполнитель.</summary>
public sealed record CalendarColumn(
    string Title,
    Data.Entities.Post Post,
    int? EmployeeId,
    bool IsPerformer,
    List<AppointmentBlock> Blocks,
    int? LoadPercent,
    double LoadWidth)
{
    /// <summary>
    /// Relies on the suffix BuildColumns appends to performers who are not on shift; both texts
    /// must stay identical. The ordinal match does not depend on culture.
    /// </summary>
    public bool IsWarning => Title.EndsWith("не в смене", StringComparison.Ordinal);
    /// <summary>
    /// A null load, such as on a day off, gives an empty text rather than "0 %".
    /// </summary>
    public string LoadText => LoadPercent is { } p ? $"{p} %" : "";
}

/// <summary>Подпись часа на временной оси.</summary>
public sealed record HourMark(string Text, double Top);

/// <summary>Затенение нерабочих часов (вне рабочего диапазона дня).</summary>
public sealed record OffHours(double Top, double Height);

/// <summary>Ссылка на запись календаря: для выделения/отмены в UI.</summary>
public sealed record AppointmentRef(DateTime Day, int Id);

/// <summary>Создание записи, ждущее ввода модели авто (через диалог «свободный автомобиль»).</summary>
public sealed record PendingBooking(AppointmentPrefill Prefill, string Caption);
