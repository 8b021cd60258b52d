namespace VelvoRix.Licensing;

/// <summary>Срок лицензии.</summary>
public enum KeyTerm
{
    /// <summary>Месяц.</summary>
    Month,
    /// <summary>Три месяца.</summary>
    ThreeMonths,
    /// <summary>Полгода.</summary>
    HalfYear,
    /// <summary>Год.</summary>
    Year,
    /// <summary>«4+1» — пять лет.</summary>
    FiveYears,
    /// <summary>Вечная.</summary>
    Forever
}
