namespace VelvoRix.Services.Import;

/// <summary>Итог переноса таблицы.</summary>
/// <param name="Summary">Что внесено — одно сообщение, как у загрузки прайса.</param>
/// <param name="Problems">Строки, не перенесённые: нет кода, номера или цены — либо не хватало строки.</param>
/// <param name="ReportPath">Файл отчёта о переносе или <see langword="null"/>, если отчёт не писался.</param>
/// <param name="BackupPath">Резервная копия базы, снятая перед записью, или <see langword="null"/>.</param>
public sealed record TableImportResult(
    string Summary,
    IReadOnlyList<string> Problems,
    string? ReportPath,
    string? BackupPath);
