using VelvoRix.Data;

namespace VelvoRix.Services;

/// <summary>
/// Отказ службы: текст написан для человека и показывается как есть,
/// отчёт об ошибке о нём не нужен.
/// </summary>
public class ServiceException(string message, Exception? innerException = null) : Exception(message, innerException);

/// <summary>
/// Строку изменили или удалили на другом компьютере, пока её правили здесь:
/// сохранение отменено, чтобы не затереть чужие изменения.
/// </summary>
public sealed class ConflictException(string message, Exception innerException, bool deleted)
    : ServiceException(message, innerException)
{
    /// <summary>Строки в базе больше нет: её удалили.</summary>
    public bool Deleted { get; } = deleted;
}

/// <summary>Часы этого компьютера.</summary>
public sealed class SystemClock : IClock
{
    public DateTime Now => DateTime.Now;
}
