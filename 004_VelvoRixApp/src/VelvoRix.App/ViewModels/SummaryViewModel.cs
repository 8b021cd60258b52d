using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Reports;
using VelvoRix.Services.Stock;
using VelvoRix.Data;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public sealed record SummaryMetric(string Caption, string Value, string Note, SummaryTone Tone = SummaryTone.Plain,
    SummaryTone NoteTone = SummaryTone.Plain);

/// <summary>Строка блока показателей «Показатель — значение» (без рамки вокруг каждого).</summary>
public sealed record SummaryRow(string Caption, string Value, SummaryTone Tone = SummaryTone.Plain, bool IsTotal = false);

/// <summary>Сервисы для «Итога смены» — отдельным конструктором, чтобы не передавать десяток однотипных
/// зависимостей в общий конструктор и чтобы тесты не дублировали длинный список аргументов.</summary>
public sealed record SummaryServices(
    ReportService Reports,
    CashDifferenceService Differences,
    CallLogService Calls,
    ReorderService Reorder,
    ShiftBriefService Brief,
    OrganizationService Organizations,
    IClock Clock,
    SalaryPeriodsService Periods,
    SummaryTextService Text);
