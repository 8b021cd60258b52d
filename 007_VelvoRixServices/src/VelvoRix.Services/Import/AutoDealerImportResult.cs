using System.Collections.Generic;

namespace VelvoRix.Services.Import;

/// <summary>
/// Result of an import into the auto dealer tables.
/// </summary>
/// <param name="Corrected">Скільки виправлено / дозаповнено записів.</param>
public sealed record AutoDealerImportResult(
    int Clients,
    int Companies,
    int Cars,
    int KnownClients,
    int KnownCars,
    int StubNames,
    int SkippedRows,
    int SkippedCars,
    IReadOnlyList<string> Problems,
    string ReportPath,
    string BackupPath,
    int Corrected = 0);
