using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Import;

/// <summary>Чем кончилась загрузка таблицы: итог, замечания по строкам,<br />
/// путь к отчёту о загрузке и к копии базы, сделанной перед загрузкой.</summary>
public sealed record TableImportResult(string Summary, IReadOnlyList<string> Problems, string ReportPath, string? BackupPath,
    Inventory? Inventory = null);
