using System.Collections.Generic;

namespace VelvoRix.Phone.Contracts;

// Тело записи для сохранения техкарты.

public sealed record OrderSaveDto(int Id, int? Version, int ClientId, int? CarId,
    int? Mileage, string? Complaint, string? Recommendations,
    IReadOnlyList<WorkSaveDto> Works, IReadOnlyList<PartSaveDto> Parts);

// Price — взятая из справочника ставка, или то, что мастер вбил с руки.
// NormHours — из нормочасов, null если вбито руками.
public sealed record WorkSaveDto(int Id, int? WorkId, string Name,
    long Price, long Units, long? NormHours, IReadOnlyList<int> ExecutorIds);

/// <summary>
/// The record does not tie PriceIsManual to Price being non-null, so a null Price can arrive with
/// either flag value. Consumers need to check both fields.
/// </summary>
public sealed record PartSaveDto(int Id, int ProductId, long Units, long? Price, bool PriceIsManual);
