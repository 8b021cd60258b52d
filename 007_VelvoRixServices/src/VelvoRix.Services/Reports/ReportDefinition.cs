using VelvoRix.Data;

namespace VelvoRix.Services.Reports;

/// <summary>
/// Описание одного отчёта для каталога.
/// Определение — данные, не код: через него строятся и лента категорий, и диалог запуска.
/// Новый отчёт — запись в наборе, а не новый экран.
/// </summary>
public sealed record ReportDefinition(string Category,
                                      string Title,
                                      string Description,
                                      ReportPeriodKind Period,
                                      IReadOnlyList<string> Options,
                                      Func<ReportParameters, Task<ReportTable>> Build,
                                      bool NeedsDays = false)
{
    /// <summary>
    /// Options is indexed by ReportParameters.Option, which defaults to 0 even when this list is
    /// empty.
    /// </summary>
    public bool HasOptions => Options.Count > 0;

    /// <summary>
    /// Replaces the generated record text, which would list every member including the Build
    /// delegate.
    /// </summary>
    public override string ToString() => Title;
}

/// <summary>
/// Параметры запуска отчёта — всё, что выбрано в диалоге.
/// <see cref="Option"/> — индекс выбранного пункта из <see cref="ReportDefinition.Options"/>.
/// </summary>
public sealed record ReportParameters(DateTime From, DateTime To, int Option = 0, int Days = 90);

/// <summary>
/// Строка-итог: название, количество и сумма.
/// </summary>
public sealed record SummaryLine(string Name, int Count, long Amount);
