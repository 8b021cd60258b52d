using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using VelvoRix.Services.Printing;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Documents;

/// <summary>
/// Общие куски унифицированных форм (УПД, счёт-фактура, акт, ТОРГ-12, счёт, акт сверки): мелкий текст бланка,
/// ячейки таблицы в сетку, поля «подпись — значение — код графы», линии подписей с расшифровкой под ними.
/// </summary>
internal static class FormKit
{
    /// <summary>Текст бланка: семейство форм, 7 пт.</summary>
    public static TextStyle FormText(this TextStyle style) => PdfSetup.Base(style, 7);

    /// <summary>Суммы в графах: «1 500,00».</summary>
    public static string Sum(long kopecks) => Money.Format(kopecks);

    /// <summary>Количество из тысячных: «2», «1,5».</summary>
    public static string Quantity(long thousandths) => Qty.Format(thousandths);

    /// <summary>Ячейка таблицы в сетку: тонкая рамка и отступ.</summary>
    public static IContainer Grid(IContainer cell) => cell.Border(0.5f).BorderColor(Colors.Black).Padding(2);

    /// <summary>Ячейка шапки таблицы: сетка на сером фоне, текст по центру.</summary>
    public static IContainer Head(IContainer cell) =>
        cell.Border(0.5f).BorderColor(Colors.Black).Background(Colors.Grey.Lighten3).Padding(2).AlignCenter();

    public static void HeadText(IContainer cell, string text) =>
        Grid(cell).AlignCenter().AlignMiddle().Text(text).FontSize(6);

    /// <summary>Строка номеров граф под шапкой.</summary>
    public static void NumberText(IContainer cell, string number) => Grid(cell).AlignCenter().Text(number).FontSize(6);

    public static void Left(IContainer cell, string text) => Grid(cell).Text(text);
    public static void Center(IContainer cell, string text) => Grid(cell).AlignCenter().Text(text);
    public static void Right(IContainer cell, string text) => Grid(cell).AlignRight().Text(text);

    /// <summary>Поле шапки: подпись, значение на линии, номер графы справа. <paramref name="strong"/> — заголовочная строка
    /// («Счет-фактура № … от …»): крупнее и жирным.</summary>
    public static void Field(ColumnDescriptor column, string label, string value, string code, float labelWidth = 128,
        bool strong = true)
    {
        column.Item().Row(row =>
        {
            var caption = row.ConstantItem(labelWidth).AlignBottom().Text(label);
            var text = row.RelativeItem().BorderBottom(0.5f).PaddingLeft(2).AlignBottom().Text(value);
            if (strong)
            {
                caption.Bold().FontSize(9);
                text.Bold().FontSize(9);
            }
            row.ConstantItem(24).AlignRight().AlignBottom().Text(code);
        });
    }

    /// <summary>Графа для заполнения: значение (или пусто) над линией, под ней мелко — что в ней пишут.</summary>
    public static void Blank(IContainer container, string? value, string caption, float? size = null)
    {
        container.Column(c =>
        {
            var text = c.Item().BorderBottom(0.5f).MinHeight(12).AlignCenter().AlignBottom().Text(value ?? "");
            if (size is { } points)
                text.FontSize(points);
            c.Item().AlignCenter().Text(caption).FontSize(5.5f);
        });
    }

    /// <summary>Подпись: должность, место для подписи и расшифровка.</summary>
    public static void Signature(this IContainer container, string? position, string? name)
    {
        container.Row(row =>
        {
            Blank(row.RelativeItem(), position, "(должность)");
            row.ConstantItem(6);
            Blank(row.RelativeItem(), null, "(подпись)");
            row.ConstantItem(6);
            Blank(row.RelativeItem(1.6f), name, "(ф.и.о.)");
        });
    }

    /// <summary>Сторона в шапке акта и счёта: подпись слева, реквизиты одной строкой справа.</summary>
    public static void Party(ColumnDescriptor column, string label, string value)
    {
        column.Item().Row(row =>
        {
            row.ConstantItem(80).Text(label + ":");
            row.RelativeItem().Text(value).SemiBold();
        });
    }

    /// <summary>Строки акта и счёта — с ценой и суммой с НДС, шапка повторяется на каждой странице.</summary>
    public static void Lines(IContainer container, IEnumerable<DocumentLine> lines)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                columns.ConstantColumn(24);
                columns.RelativeColumn();
                columns.ConstantColumn(46);
                columns.ConstantColumn(34);
                columns.ConstantColumn(70);
                columns.ConstantColumn(76);
            });
            table.Header(h =>
            {
                foreach (var caption in new[] { "№", "Наименование работ, услуг, товаров", "Кол-во", "Ед.", "Цена", "Сумма" })
                    h.Cell().Element(Head).Text(caption).Bold();
            });
            foreach (var line in lines)
            {
                Center(table.Cell(), line.Number.ToString());
                Left(table.Cell(), line.FullName);
                Right(table.Cell(), Quantity(line.Quantity));
                Center(table.Cell(), line.Unit.Name);
                Right(table.Cell(), Sum(line.PriceGross));
                Right(table.Cell(), Sum(line.Gross));
            }
        });
    }

    /// <summary>Итог строк и НДС в нём — под таблицей, справа.</summary>
    public static void Totals(ColumnDescriptor column, ClosingDocument doc, IReadOnlyCollection<DocumentLine> lines)
    {
        void Row(string caption, string value) => column.Item().AlignRight().Row(row =>
        {
            row.ConstantItem(150).AlignRight().Text(caption).Bold();
            row.ConstantItem(90).AlignRight().Text(value).Bold();
        });

        Row("Итого:", Sum(lines.Sum(l => l.Gross)));
        Row(doc.WithVat ? $"В том числе НДС ({doc.RateText}):" : "Без налога (НДС):",
            doc.WithVat ? Sum(lines.Sum(l => l.Vat)) : "—");
    }
}
