namespace VelvoRix.Services.Kkt;

/// <summary>
/// Внутренний план пробития чека: место кассы, подключение к ККТ, черновик чека и признак оплаты через терминал.
/// </summary>
internal sealed record CheckPlan(KktPlace Place, KkmConnection Connection, CheckDraft Draft, bool ByTerminal);
