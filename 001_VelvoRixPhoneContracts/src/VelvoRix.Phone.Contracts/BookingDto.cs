using System;
using System.Collections.Generic;

namespace VelvoRix.Phone.Contracts;

// Состояние дня для записи: рабочие часы Hours, посты Posts, сотрудники на смене OnShift.
// IsWorking=false — день нерабочий. Suggested — предложенная дата.
public sealed record BookingDto(
    DateTime Date,
    bool IsWorking,
    string? Hours,
    IReadOnlyList<PostDto> Posts,
    IReadOnlyList<EmployeeDto> OnShift,
    DateTime Suggested);
