using System.Collections.Generic;

namespace VelvoRix.Phone.Contracts;

// Всё, из чего собирается форма «новая техкарта», одним заходом: работники, ставка.
// HourRate — null, пока ставка не задана.
public sealed record OrderFormDto(IReadOnlyList<EmployeeDto> Employees, long? HourRate);

// Итог операции справочника работ. NormHours — null у операции без
// норматива. ExecutorIds — кто ожидался на работе. Units по умолчанию 1000.
public sealed record WorkPickDto(int Id, string Name, string? Group,
    long Price, long? NormHours, long? HourRate, IReadOnlyList<int> ExecutorIds)
{
    /// <summary>
    /// Units is not a positional parameter, so positional construction keeps 1000 unless an object
    /// initializer sets it. A `with` expression carries over the current value.
    /// </summary>
    public long Units { get; init; } = 1000;
}
