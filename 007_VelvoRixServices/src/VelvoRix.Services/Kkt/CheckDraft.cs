using System.Text.Json.Nodes;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Kkt;

/// <summary>
/// One position on the fiscal cheque. Everything is whole numbers of kopeks
/// and of thousandths, because that is what the device keeps and rounding
/// either of them would let a printed cheque disagree with the order.
/// </summary>
/// <param name="Name">What is in the cheque: the work or the part, never a code.</param>
/// <param name="Quantity">Thousandths — the unit of measure the columns carry.</param>
/// <param name="Amount">The whole line, after its discount.</param>
/// <param name="Tax">
/// The device's tax code: the rate itself, 100 + rate on an advance, -1 without VAT.
/// </param>
/// <param name="Method">3 advance, 4 full settlement.</param>
/// <param name="Subject">1 goods, 4 services, 10 payment.</param>
public sealed record CheckLine(
    string Name, long Quantity, long Amount, int Tax, int Method, int Subject,
    string? Code = null);

/// <summary>
/// What one press of 'Оплата' asks the device to print.
///
/// <para>
/// One draft feeds every kind, because a sale, an advance and the return of
/// either are the same columns and may differ only in what they are called.
/// </para>
/// </summary>
public sealed record CheckDraft(
    FiscalCheckKind Kind, IReadOnlyList<CheckLine> Lines,
    long Cash, long Electronic, long Prepaid)
{
    /// <summary>Printed above the columns — the order's number and date, and the car.</summary>
    public IReadOnlyList<string> Texts { get; init; } = Array.Empty<string>();

    /// <summary>Whom the cheque is for. Only a legal client has one.</summary>
    public string? BuyerName { get; init; }

    /// <summary>
    /// Set only for a company client, and only when its INN is not blank.
    /// </summary>
    public string? BuyerInn { get; init; }

    /// <summary>The phone or e-mail the cheque is sent to.</summary>
    public string? SendTo { get; init; }

    /// <summary>
    /// Sum of the line amounts, each already after its discount.
    /// </summary>
    public long Amount => Lines.Sum(l => l.Amount);

    /// <summary>Every return is the same request with TypeCheck set to 1.</summary>
    public bool IsReturn => Kind is FiscalCheckKind.Return or FiscalCheckKind.AdvanceReturn;
}

/// <summary>
/// Turns what the workshop decided into the cheque the law asks for.
///
/// <para>
/// A sale is rebuilt from the closing document line by line, and its amount
/// must equal the money taken, or no cheque is made.
/// </para>
/// </summary>
public static class CheckBuilder
{
    /// <summary>Advance is prepayment for goods the office has not yet done.</summary>
    private const int MethodAdvance = 3;

    /// <summary>Full settlement, for the goods and the work alike.</summary>
    private const int MethodFull = 4;

    /// <summary>Goods — every part on the order.</summary>
    private const int SubjectGood = 1;

    /// <summary>The work — every line of labour on the order.</summary>
    private const int SubjectService = 4;

    /// <summary>Taken in advance, against nothing yet done — the object of calculation 10.</summary>
    private const int SubjectPayment = 10;

    /// <summary>The longest name a line takes; a longer one is clipped.</summary>
    internal const int NameLength = 64;

    /// <summary>One unit, in thousandths.</summary>
    private const long QuantityOne = 1000;

    /// <summary>
    /// The device's tax code for a line of this body: -1 without VAT, the bare
    /// rate on a final cheque, and 100 + rate on an advance.
    /// </summary>
    internal static int Tax(VatMode mode, bool advance)
    {
        var rate = Documents.VatRates.Of(mode);
        return rate == 0 ? -1 : advance ? 100 + rate : rate;
    }

    /// <summary>
    /// One line per line of the closing document. A part with scanned codes is
    /// split into one line per code, with its amount shared out to the kopek.
    /// The payments must add up to the cheque.
    /// </summary>
    public static CheckDraft Full(
        WorkOrder order, Organization organization,
        long cash, long electronic, long prepaid,
        IReadOnlyDictionary<int, IReadOnlyList<string>> codes)
    {
        var doc = Documents.ClosingDocumentBuilder.Build(order, organization, 0, order.Date);
        var tax = Tax(organization.VatMode, advance: false);
        var lines = new List<CheckLine>();

        var parts = order.Parts.ToList();
        var part = 0;
        foreach (var l in doc.Lines)
        {
            if (l.Kind == Documents.LineKind.Work)
            {
                lines.Add(new CheckLine(Short(l.Name), l.Quantity, l.Gross, tax, MethodFull, SubjectService));
                continue;
            }

            // Precondition: the closing document lists one non-work line per part, in the order of
            // order.Parts. A mismatch pairs codes with the wrong part or runs past the list.
            var p = parts[part++];
            if (!codes.TryGetValue(p.Id, out var scanned) || scanned.Count == 0)
            {
                lines.Add(new CheckLine(Short(l.Name), l.Quantity, l.Gross, tax, MethodFull, SubjectGood));
                continue;
            }

            // One unit per scanned code, so each marked package is its own line.
            // The last one takes what the even share left over.
            var marked = scanned.Count;
            // Each code line is one unit whatever the document quantity. Example: 1000 kopeks over
            // 3 codes gives 333, 333 and 334, so the lines still add up to the gross.
            var share = l.Gross / marked;
            for (var i = 0; i < marked; i++)
                lines.Add(new CheckLine(Short(l.Name), QuantityOne,
                    i == marked - 1 ? l.Gross - share * (marked - 1) : share,
                    tax, MethodFull, SubjectGood, scanned[i]));
        }

        var sum = lines.Sum(l => l.Amount);
        // Compared in whole kopeks, so a difference of one kopek rejects the cheque.
        if (cash + electronic + prepaid != sum)
            throw new ServiceException(
                $"Сумма чека {Money.FormatRub(sum)} не равна оплатам {Money.FormatRub(cash + electronic + prepaid)}.");

        return new CheckDraft(FiscalCheckKind.Full, lines, cash, electronic, prepaid)
        {
            Texts = OrderTexts(order),
        };
    }

    /// <summary>
    /// An advance cheque: one line for the whole sum, named for the order when
    /// there is one.
    /// </summary>
    public static CheckDraft Advance(VatMode vat, int? orderId, long cash, long electronic)
    {
        // The line amount is cash plus electronic, and an advance never carries a prepaid part.
        var name = orderId is { } id ? $"Предоплата по заказ-наряду № {id}" : "Аванс";
        return new CheckDraft(FiscalCheckKind.Advance,
            [new CheckLine(name, QuantityOne, cash + electronic,
                Tax(vat, advance: true), MethodAdvance, SubjectPayment)],
            cash, electronic, 0);
    }

    /// <summary>
    /// The return of an advance: one line for the money given back, in cash
    /// and electronically.
    /// </summary>
    public static CheckDraft AdvanceReturn(VatMode vat, long cash, long electronic) =>
        new(FiscalCheckKind.AdvanceReturn,
            [new CheckLine("Аванс", QuantityOne, cash + electronic,
                Tax(vat, advance: true), MethodAdvance, SubjectPayment)],
            cash, electronic, 0);

    private static List<string> OrderTexts(WorkOrder order)
    {
        var texts = new List<string>
        {
            $"Заказ-наряд № {order.Id} от {order.Date:dd.MM.yyyy}",
        };
        // The car goes on the cheque too: make, model and plate.
        if (order.Car is { } car)
        {
            var model = string.Join(" ", new[] { car.Make, car.Model }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            texts.Add(string.Join(", ", new[] { model, car.PlateNumber }
                .Where(s => !string.IsNullOrWhiteSpace(s))));
        }
        // Drops the car line when make, model and plate are all blank.
        return texts.Where(t => t.Length > 0).ToList();
    }

    private static string Short(string name)
    {
        var s = name.Trim();
        // A clipped name is 63 characters plus the ellipsis, so it never exceeds NameLength.
        return s.Length <= NameLength ? s : s[..(NameLength - 1)] + "…";
    }

    /// <summary>
    /// Takes who paid onto the cheque.
    ///
    /// A legal client is named on the cheque, with its INN when it has one.
    /// A private client is named nowhere; when the cheque is to be sent, it
    /// goes to the phone if that is a valid mobile number, else to the e-mail.
    /// </summary>
    public static CheckDraft For(this CheckDraft draft, Client client, bool send)
    {
        // A company gets buyer details and never a SendTo, even when send is true.
        if (client.Type == ClientType.Company)
            return draft with
            {
                BuyerName = client.Name.Trim(),
                BuyerInn = string.IsNullOrWhiteSpace(client.Inn) ? null : client.Inn.Trim(),
            };

        if (!send) return draft;

        return draft with
        {
            SendTo = Phone(client.Phone)
                     ?? (string.IsNullOrWhiteSpace(client.Email) ? null : client.Email.Trim()),
        };
    }

    /// <summary>
    /// A mobile number as +7 and ten digits starting with 9, whether it is
    /// written with 8, +7 or neither in front; anything else is null.
    /// </summary>
    internal static string? Phone(string? phone)
    {
        var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
        // Example: "8 (912) 345-67-89" gives 89123456789, loses the leading 8 and becomes
        // +79123456789. Ten digits not starting with 9 give null.
        if (digits.Length == 11 && digits[0] is '7' or '8') digits = digits[1..];
        return digits.Length == 10 && digits[0] == '9' ? "+7" + digits : null;
    }

    /// <summary>
    /// The device's RegisterCheck request for a draft: the texts and the lines,
    /// the payments in roubles, and the buyer when there is one.
    /// </summary>
    public static JsonObject ToRequest(CheckDraft draft)
    {
        // Texts go into the array before the registers, so they print above the lines.
        var texts = new JsonArray();
        foreach (var t in draft.Texts) texts.Add(new JsonObject { ["PrintText"] = new JsonObject { ["Text"] = t } });

        foreach (var l in draft.Lines)
        {
            // A marked part carries its code in GoodCodeData.
            var register = new JsonObject
            {
                ["Name"] = l.Name,
                ["Quantity"] = Number(l.Quantity / 1000m, 3),
                ["Price"] = Number(
                    l.Quantity == 0 ? 0m : (decimal)l.Amount / 100 / ((decimal)l.Quantity / 1000), 2),
                ["Amount"] = Number(l.Amount / 100m, 2),
                ["Tax"] = l.Tax,
                ["SignMethodCalculation"] = l.Method,
                ["SignCalculationObject"] = l.Subject,
                ["MeasureOfQuantity"] = 0,
            };
            if (l.Code is { } code)
                register["GoodCodeData"] = new JsonObject { ["BarCode"] = code, ["ContainsSerialNumber"] = true };
            texts.Add(new JsonObject { ["Register"] = register });
        }

        var request = new JsonObject
        {
            ["Command"] = "RegisterCheck",
            ["IsFiscalCheck"] = true,
            ["TypeCheck"] = draft.IsReturn ? 1 : 0,
            // The cheque is always printed.
            ["NotPrint"] = false,
            ["CheckStrings"] = texts,
            ["Cash"] = Number(draft.Cash / 100m, 2),
            ["ElectronicPayment"] = Number(draft.Electronic / 100m, 2),
            ["AdvancePayment"] = Number(draft.Prepaid / 100m, 2),
            // No credit and no counter-provision are ever taken here.
            ["Credit"] = 0,
            ["CashProvision"] = 0,
        };

        if (draft.BuyerName is { } name) request["ClientInfo"] = name;
        if (draft.BuyerInn is { } inn) request["ClientINN"] = inn;
        if (draft.SendTo is { } to) request["ClientAddress"] = to;

        return request;
    }

    /// <summary>
    /// The return of a cheque already sent: the same request with TypeCheck
    /// set to a return.
    /// </summary>
    public static JsonObject ReturnOf(string request)
    {
        // Only TypeCheck changes; lines, payments and buyer stay exactly as sent.
        var node = JsonNode.Parse(request) as JsonObject
                   ?? throw new ServiceException("Чек повреждён — вернуть его нельзя.");

        node["TypeCheck"] = 1;
        return node;
    }

    /// <summary>
    /// The request made ready to send: the device number, the command id and
    /// the cashier, with the cashier's INN only when one is given.
    /// </summary>
    public static JsonObject Command(
        string request, int device, string idCommand, string cashier, string cashierInn)
    {
        // Device, command id and cashier are set on a parsed copy; the request string itself is
        // left as it was.
        var node = JsonNode.Parse(request) as JsonObject
                   ?? throw new ServiceException("Чек повреждён — пробить его нельзя.");

        node["NumDevice"] = device;
        node["IdCommand"] = idCommand;
        node["CashierName"] = cashier;
        if (!string.IsNullOrWhiteSpace(cashierInn)) node["CashierVATIN"] = cashierInn.Trim();
        return node;
    }

    // Decimals rounded away from zero, so a quantity or a sum goes out as the
    // exact figure the cheque holds rather than a drifted double.
    private static JsonNode? Number(decimal value, int digits) =>
        JsonValue.Create(Math.Round(value, digits, MidpointRounding.AwayFromZero));
}
