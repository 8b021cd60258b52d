/*
 * Builds a closing document from a work order. Every part must have a price. Work and part line
 * sums are computed, and the order's discount is split across them, either as a fixed amount or as
 * a percent. VAT is then extracted from each discounted gross. Seller, buyer, signers, car text
 * and contract basis come from the organization, the order's client and the optional contract.
 * BuildSummary runs Build for each order, joins and renumbers all their lines, and takes the
 * header from the first document.
 */
using System.Globalization;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Orders;
using VelvoRix.Services.Reports;

namespace VelvoRix.Services.Documents;

/// Состав закрывающего документа по заказ-наряду — построчно.
/// Без цены у любой запчасти документ не составляется.
public static class ClosingDocumentBuilder
{
    /// <summary>
    /// Used only to format mileage, so "#,0" prints the ru-RU group separator.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static ClosingDocument Build(
        WorkOrder order,
        Organization organization,
        int number,
        DateTime date,
        FleetContract? contract = null)
    {
        // Must run before the sums below, which read Price!.Value.
        if (order.Parts.Any(p => p.Price is null))
            throw new ServiceException("У некоторых запчастей не указана цена — документы не составить.");

        // Zero for VatMode.None and any unlisted mode, so VatRates.Inside returns 0 and each
        // line's net equals its gross.
        var rate = VatRates.Of(organization.VatMode);

        // Скидка из тех же сумм, какие попадут в строки: иначе итог закрывающего документа
        // разошёлся бы с итогом наряда.
        var workSums = order.Works.Select(w => WorkOrderMath.LineSum(w.Price, w.Quantity)).ToList();
        var partSums = order.Parts.Select(p => WorkOrderMath.LineSum(p.Price!.Value, p.Quantity)).ToList();
        // A fixed amount wins over the percent and is capped at the lines' total, so the discount
        // can never exceed what is being discounted.
        var workDiscounts = order.WorksDiscountAmount is { } works
            ? ReportService.Allocate(Math.Min(works, workSums.Sum()), workSums)
            : Spread(workSums, order.WorksDiscountPercent);
        var partDiscounts = order.PartsDiscountAmount is { } parts
            ? ReportService.Allocate(Math.Min(parts, partSums.Sum()), partSums)
            : Spread(partSums, order.PartsDiscountPercent);

        var lines = new List<DocumentLine>();
        // Works are numbered first, and parts continue the count through lines.Count + 1.
        for (var i = 0; i < order.Works.Count; i++)
        {
            var work = order.Works[i];
            lines.Add(Line(lines.Count + 1, LineKind.Work, work.Name, null, null,
                OkeiUnit.Piece, work.Quantity, workSums[i] - workDiscounts[i], rate));
        }

        for (var i = 0; i < order.Parts.Count; i++)
        {
            var line = order.Parts[i];
            // Throws when the part's product was not loaded with the order, rather than printing
            // an empty name.
            var product = line.Product ?? throw new InvalidOperationException(
                "The order's parts must be loaded with their products.");

            // Код ОКЕИ по названию единицы.
            lines.Add(Line(lines.Count + 1, LineKind.Part, product.Name,
                Clean(product.Article), Clean(product.Brand), OkeiUnit.For(product.Unit?.Name),
                line.Quantity, partSums[i] - partDiscounts[i], rate));
        }

        var seller = DocumentParty.From(organization);
        // Decides the signer's position, the fallback for the signer's name, and whether a chief
        // accountant is printed.
        var entrepreneur = seller.Kind == PartyKind.Entrepreneur;

        return new ClosingDocument(
            order.Id,
            order.Date,
            number,
            date,
            seller,
            DocumentParty.From(order.Client ?? throw new InvalidOperationException("The order must be loaded with its client.")),
            organization.VatMode,
            lines)
        {
            // У юрлица руководитель с должностью из карточки; у ИП подписывает сам предприниматель.
            SignerPosition = entrepreneur ? "Индивидуальный предприниматель" : Clean(organization.DirectorPosition) ?? "Руководитель",
            SignerName = Clean(organization.DirectorName) ?? (entrepreneur ? seller.Person?.ToString() : null),
            ChiefAccountant = entrepreneur ? null : Clean(organization.ChiefAccountantName),
            CarText = CarText(order),
            ContractNumber = contract?.Number,
            ContractDate = contract?.Date
        };
    }

    /// Сводный акт — несколько нарядов клиента одним документом по общему договору: те же строки,
    /// что у отдельных нарядов, с указанием автомобиля и заказа-наряда в каждой строке.
    public static ClosingDocument BuildSummary(
        IReadOnlyList<WorkOrder> orders,
        Organization organization,
        int number,
        DateTime date,
        FleetContract contract)
    {
        // Besides rejecting an empty request, this guarantees that first is set before the first!
        // below.
        if (orders.Count == 0)
            throw new ServiceException("Нет нарядов для документа.");

        // Строки идут по порядку выполнения нарядов.
        var lines = new List<DocumentLine>();
        ClosingDocument? first = null;
        // Id breaks ties between same-day orders, so line order is stable. Each Build call repeats
        // the per-order price and loading checks.
        foreach (var order in orders.OrderBy(o => o.Date).ThenBy(o => o.Id))
        {
            var doc = Build(order, organization, number, date, contract);
            first ??= doc;
            // A blank plate is dropped, leaving only "з/н № 42" for order 42.
            var where = string.Join(", ",
                new[] { order.Car?.PlateNumber, $"з/н № {order.Id}" }.Where(s => !string.IsNullOrWhiteSpace(s)));
            foreach (var line in doc.Lines)
                lines.Add(line with { Number = lines.Count + 1, Where = where });
        }

        // Подписанты, реквизиты продавца и покупателя — из первого наряда. Автомобиль в шапку не входит.
        return first! with
        {
            // Lines are replaced and the car header is cleared. SummaryOrders is sorted by id,
            // while the lines follow date order.
            Lines = lines,
            CarText = null,
            SummaryOrders = orders.Select(o => o.Id).Order().ToList()
        };
    }

    /// Скидка, разнесённая по позициям: процент к позиции, остаток округления — к самой крупной.
    internal static long[] Spread(IReadOnlyList<long> sums, decimal percent)
    {
        // Per-line percents can round to a total different from the percent of the whole. The
        // difference is added to the largest line, so the discounts add up to the whole-sum
        // percent. An empty list returns an empty array.
        var discounts = sums.Select(s => WorkOrderMath.Percent(s, percent)).ToArray();
        if (sums.Count == 0)
            return discounts;

        var remainder = WorkOrderMath.Percent(sums.Sum(), percent) - discounts.Sum();
        var largest = 0;
        // Strict > keeps the first of equal largest sums.
        for (var i = 1; i < sums.Count; i++)
            if (sums[i] > sums[largest])
                largest = i;

        discounts[largest] += remainder;
        return discounts;
    }

    private static DocumentLine Line(int number, LineKind kind, string name, string? article, string? brand,
        OkeiUnit unit, long quantity, long gross, int rate)
    {
        // VAT is taken from inside the gross. For example, gross 12200 at rate 22 gives 2200 VAT
        // and 10000 net. Net is the remainder, so net plus VAT always equals gross.
        var vat = VatRates.Inside(gross, rate);
        return new DocumentLine(number, kind, name.Trim(), article, brand, unit, quantity, gross - vat, vat, gross);
    }

    /// Автомобиль одной строкой: «Марка Модель Год, г/н …, VIN …, пробег … км». Пробег — из самого наряда.
    private static string? CarText(WorkOrder order)
    {
        var car = order.Car;
        if (car is null)
            return null;

        // Blank pieces are filtered out at the end, so missing make, model, plate, VIN or mileage
        // leaves no stray commas.
        var parts = new List<string?>();
        parts.Add(string.Join(" ", new[]
        {
            car.Make, car.Model, car.Year?.ToString()
        }.Where(s => !string.IsNullOrWhiteSpace(s))));
        parts.Add(string.IsNullOrEmpty(car.PlateNumber) ? null : "г/н " + car.PlateNumber);
        parts.Add(string.IsNullOrEmpty(car.Vin) ? null : "VIN " + car.Vin);
        // Mileage comes from the order, so each document shows the reading at that visit.
        parts.Add(order.Mileage is { } mileage ? "пробег " + mileage.ToString("#,0", Ru) + " км" : null);

        return string.Join(", ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Turns blank strings into null so the ?? fallbacks above apply.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
