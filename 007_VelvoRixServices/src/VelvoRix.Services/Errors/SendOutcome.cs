namespace VelvoRix.Services.Errors;

/// <summary>Чем кончилась отправка отчёта об ошибке.</summary>
public enum SendOutcome
{
    /// <summary>Сервер принял отчёт.</summary>
    Delivered,
    /// <summary>Сервер ответил отказом.</summary>
    Rejected,
    /// <summary>Нет связи или истекло время: отчёт остаётся до следующего раза.</summary>
    Undelivered,
}
