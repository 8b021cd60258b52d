/*
 * Turns an AccountingExport into a 1C EnterpriseData exchange message. After the version check,
 * the namespace is built from that version, and local functions produce the key-property blocks
 * that describe parties, items and documents. Body receives the organization, counterparties and
 * items first, then sales, payments and receipts. Sales without lines and card refunds are left
 * out and described in the Skipped list that is returned with the XML. Amounts arrive in kopecks
 * and quantities in thousandths; Rub and Quantity convert them to decimal text.
 */
using System.Globalization;
using System.Xml.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Documents;

namespace VelvoRix.Services.Accounting;

/// <summary>
/// Файл обмена 1С в формате EnterpriseData: организация, контрагенты, номенклатура, реализации,
/// оплаты и поступления выгрузки. Документы приходят в 1С непроведёнными.
/// </summary>
public static class EnterpriseData
{
    /// <summary>Проверенные версии формата; первая подходит почти всем.</summary>
    public static IReadOnlyList<string> Versions { get; } = ["1.21", "1.22"];

    static readonly XNamespace Msg = "http://www.1c.ru/SSL/Exchange/Message";

    public static EnterpriseDataFile Write(AccountingExport export, DateTime now, string version)
    {
        // A version not in Versions is refused; "1.20" throws a ServiceException that lists 1.21
        // and 1.22.
        if (!Versions.Contains(version))
            throw new ServiceException($"Версии формата {version} нет среди проверенных: {string.Join(", ", Versions)}.");

        XNamespace ns = $"http://v8.1c.ru/edi/edi_stnd/EnterpriseData/{version}";
        // XElement ignores null content, so each optional field written as "condition ? E(...) :
        // null" simply disappears.
        XElement E(string name, params object?[] content) => new(ns + name, content);
        var skipped = new List<string>();
        var organization = export.Organization;

        XElement PartyKeys(ExportParty p) => E("КлючевыеСвойства",
            E("Ссылка", p.Id), E("Наименование", p.Name), E("НаименованиеПолное", p.Name),
            p.Inn is { Length: > 0 } ? E("ИНН", p.Inn) : null, p.Kpp is { Length: > 0 } ? E("КПП", p.Kpp) : null,
            E("ЮридическоеФизическоеЛицо", p.Kind == PartyKind.Company ? "ЮридическоеЛицо" : "ФизическоеЛицо"));
        // Copies the children of the key block under a new element name, so a reference carries
        // the same keys as the catalog entry without the КлючевыеСвойства wrapper.
        XElement Ref(string name, ExportParty p) => E(name, PartyKeys(p).Elements());
        XElement ItemKeys(ExportItem i) => E("КлючевыеСвойства",
            E("Ссылка", i.Id), E("НаименованиеПолное", i.Name), i.Article is { Length: > 0 } ? E("Артикул", i.Article) : null);
        XElement? Org() => organization is null ? null : Ref("Организация", organization);
        // Dates are written in the invariant "s" format, with seconds and no time zone. The
        // organization reference is added only when the export has an organization.
        XElement Keys(Guid id, DateTime date, string number) =>
            E("КлючевыеСвойства", E("Ссылка", id), E("Дата", date.ToString("s", CultureInfo.InvariantCulture)), E("Номер", number), Org());

        var body = E("Body");
        if (organization is not null)
            body.Add(E("Справочник.Организации", PartyKeys(organization)));
        foreach (var party in export.Parties)
            body.Add(E("Справочник.Контрагенты", PartyKeys(party),
                party.Address is { Length: > 0 } ? E("КонтактнаяИнформация", E("Строка",
                    E("ВидКонтактнойИнформации", "ЮрАдресКонтрагента"), E("ЗначенияПолей", party.Address))) : null));
        foreach (var item in export.Items)
            body.Add(E("Справочник.Номенклатура", ItemKeys(item), E("Наименование", item.Name),
                E("ЕдиницаИзмерения", E("Код", item.Unit.Code), E("Наименование", item.Unit.Name)),
                E("ТипНоменклатуры", item.Kind == LineKind.Work ? "Услуга" : "Товар")));

        foreach (var sale in export.Sales)
        {
            if (sale.Lines.Count == 0)
            {
                skipped.Add($"Реализация № {sale.Number} от {sale.Date:dd.MM.yyyy} — без строк, не выгружена.");
                continue;
            }
            // A rate of 0 gives БезНДС; a rate of 20 gives НДС20.
            var rate = sale.Rate == 0 ? "БезНДС" : $"НДС{sale.Rate}";
            // The price is gross kopecks × 1000 / quantity in thousandths. Gross 150000 for
            // quantity 3000 gives 50000, written as "500.00"; quantity 2500 gives 60000. A zero
            // quantity writes the gross as the price.
            XElement Line(ExportSaleLine l) => E("Строка", E("Номенклатура", ItemKeys(l.Item).Elements()),
                l.Item.Kind == LineKind.Work ? E("Содержание", l.Text) : null,
                E("Количество", Quantity(l.Quantity)), E("Сумма", Rub(l.Gross)),
                E("Цена", Rub(l.Quantity > 0 ? (long)Math.Round((decimal)l.Gross * 1000 / l.Quantity, MidpointRounding.AwayFromZero) : l.Gross)),
                E("СтавкаНДС", rate), E("СуммаНДС", Rub(l.Vat)));
            // Parts go to the Товары table and works to Услуги; an empty table is left out.
            var parts = sale.Lines.Where(l => l.Item.Kind == LineKind.Part).Select(Line).ToList();
            var works = sale.Lines.Where(l => l.Item.Kind == LineKind.Work).Select(Line).ToList();
            body.Add(E("Документ.РеализацияТоваровУслуг", Keys(sale.Id, sale.Date, sale.Number),
                E("ВидОперации", "РеализацияТоваровУслуг"), Ref("Контрагент", sale.Buyer),
                E("Сумма", Rub(sale.GrossTotal)), E("СуммаВключаетНДС", "true"), E("Комментарий", sale.Basis),
                parts.Count > 0 ? E("Товары", parts) : null, works.Count > 0 ? E("Услуги", works) : null));
        }

        foreach (var payment in export.Payments)
        {
            // The document type is chosen by channel and refund flag. A card refund has no type
            // and is skipped with a note; non-cash, non-card channels fall to the bank documents.
            string? kind = (payment.Channel, payment.IsRefund) switch
            {
                (CashAccountType.Cash, false) => "Документ.ПКО",
                (CashAccountType.Cash, true) => "Документ.РКО",
                (CashAccountType.Card, false) => "Документ.ОперацияПоПлатежнойКарте",
                (CashAccountType.Card, true) => null,
                (_, false) => "Документ.ПоступлениеБезналичныхДенежныхСредств",
                (_, true) => "Документ.СписаниеБезналичныхДенежныхСредств",
            };
            if (kind is null)
            {
                skipped.Add($"Возврат по карте {payment.Number} от {payment.Date:dd.MM.yyyy} на {Money.FormatRub(-payment.Amount)} — в 1С его вносят вручную.");
                continue;
            }
            // The sign is dropped, so an amount of -50000 kopecks is written as 500.00; the refund
            // shows only through ВидОперации and the document type.
            var amount = Rub(Math.Abs(payment.Amount));
            // The organization's bank account is added only to bank payments, and only when the
            // export has an account number.
            body.Add(E(kind, Keys(payment.Id, payment.Date, payment.Number),
                E("ВидОперации", payment.IsRefund ? "ВозвратПокупателю" : "ОплатаПокупателя"),
                Ref("Контрагент", payment.Payer), E("Сумма", amount),
                payment.Channel == CashAccountType.Bank && export.BankAccount is { Number: { } account }
                    ? E("БанковскийСчетОрганизации", E("НомерСчета", account), E("БИК", export.BankAccount.Bik)) : null,
                payment.Purpose is { Length: > 0 } ? E("НазначениеПлатежа", payment.Purpose) : null,
                E("РасшифровкаПлатежа", E("Строка", E("СуммаВзаиморасчетов", amount),
                    payment.Sale is { } sale ? E("ДокументРасчетов", E("Ссылка", sale)) : null))));
        }

        foreach (var receipt in export.Receipts)
            body.Add(E("Документ.ПоступлениеТоваровУслуг", Keys(receipt.Id, receipt.Date, receipt.Number),
                E("ВидОперации", "ПокупкаУПоставщика"), Ref("Контрагент", receipt.Supplier),
                E("Сумма", Rub(receipt.Total)), E("ОплатаНаличными", receipt.PaidCash ? "true" : "false"),
                E("Товары", receipt.Lines.Select(l => E("Строка", E("Номенклатура", ItemKeys(l.Item).Elements()),
                    E("Количество", Quantity(l.Quantity)), E("Цена", Rub(l.Price)), E("Сумма", Rub(l.Sum)))))));

        // The header names the format namespace, the creation time and the chosen version; the
        // messages namespace is declared under the prefix msg.
        var xml = new XDocument(new XDeclaration("1.0", "UTF-8", null),
            new XElement("Message", new XAttribute(XNamespace.Xmlns + "msg", Msg),
                new XElement(Msg + "Header",
                    new XElement(Msg + "Format", ns.NamespaceName),
                    new XElement(Msg + "CreationDate", now.ToString("s", CultureInfo.InvariantCulture)),
                    new XElement(Msg + "AvailableVersion", version)),
                body));
        return new EnterpriseDataFile(xml, skipped);
    }

    /// <summary>Копейки — в рубли с двумя знаками.</summary>
    static string Rub(long kopecks) => (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Тысячные — в количество.</summary>
    static string Quantity(long thousandths) => (thousandths / 1000m).ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>Готовый файл обмена и то, что в него не вошло.</summary>
public sealed class EnterpriseDataFile(XDocument xml, IReadOnlyList<string> skipped)
{
    public XDocument Xml { get; } = xml;

    /// <summary>Что не выгружено и почему — для предупреждений.</summary>
    public IReadOnlyList<string> Skipped { get; } = skipped;

    /// <summary>
    /// Writes the document, declaration included, to the caller's stream; the stream is not closed
    /// here.
    /// </summary>
    public void Save(Stream stream) => Xml.Save(stream);
}
