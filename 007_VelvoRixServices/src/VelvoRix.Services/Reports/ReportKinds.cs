namespace VelvoRix.Services.Reports;

/// <summary>Что лежит в колонке отчёта — от этого формат ячейки и выравнивание.</summary>
public enum ReportColumnKind
{
    Text,
    /// <summary>Целое число: нарядов, записей, дней.</summary>
    Number,
    Decimal,
    /// <summary>Деньги в копейках.</summary>
    Money,
    Percent,
    /// <summary>Количество товара в тысячных (<see cref="Stock.Qty"/>).</summary>
    Quantity,
    Hours,
    Date,
    DateTime,
    Time,
}

/// <summary>Вид строки отчёта.</summary>
public enum ReportRowStyle
{
    /// <summary>Строка данных.</summary>
    Normal,
    /// <summary>Заголовок или подытог группы.</summary>
    Group,
    /// <summary>Итого.</summary>
    Total,
}

/// <summary>Что спрашивает диалог запуска отчёта: ничего, дату или период.</summary>
public enum ReportPeriodKind
{
    None,
    Date,
    Range,
}

/// <summary>Разбивка отчёта по времени — в порядке пунктов «По дням», «По неделям», «По месяцам».</summary>
public enum TimeGrouping
{
    Day,
    Week,
    Month,
}
