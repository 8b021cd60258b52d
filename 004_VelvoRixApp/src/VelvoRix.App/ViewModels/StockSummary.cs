using VelvoRix.Services;
using VelvoRix.Services.Documents;

namespace VelvoRix.App.ViewModels;

internal static class StockSummary
{
    /// <summary>
    /// «3 накладные на 185 000 ₽ за период» одной строкой.
    /// С «одна», «три», «5 документов» и пустое строкой «За период … нет».
    /// </summary>
    public static string Of(
        int count, string one, string few, string many, long total, string sumLead = "") =>
        count == 0
            ? "За период " + many + " нет"
            : $"{count} {RuWords.Plural(count, one, few, many)} {sumLead}на {Money.FormatRubShort(total)} за период";
}
