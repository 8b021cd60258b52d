/*
 * Turns supplier UPD documents, given as one XML file or inside a zip, into SupplierInvoice
 * objects. Read picks the form, Load parses a stream, and Parse checks the Файл → Документ →
 * ТаблСчФакт structure. Parse then walks the СведТов items, summing services as delivery and
 * turning goods into SupplierOrderLine entries. The helpers Is, Child and Attr match by local name
 * and accept null, so lookup chains yield null instead of throwing.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Stock;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Первичный документ от поставщика — УПД из ЭДО:
/// файл(ы) <c>ON_NSCHFDOPPR_*.xml</c>; бывает, что их заворачивают в zip с приложениями,
/// поэтому принимаем оба варианта — голый xml и архив.
/// </summary>
public static class SupplierUpdReader
{
    /// <summary>
    /// Registers code-page encodings, which .NET Core lacks by default, so XML that declares a
    /// legacy encoding can be decoded.
    /// </summary>
    static SupplierUpdReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Тот ли это файл по расширению: .xml или .zip.</summary>
    public static bool IsUpdFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".xml" or ".zip";

    /// <summary>
    /// Yields one invoice for a non-zip file and one per UPD entry for a zip; IO and
    /// corrupt-archive errors become ServiceException naming the file.
    /// </summary>
    public static List<SupplierInvoice> Read(string path)
    {
        var name = Path.GetFileName(path);
        try
        {
            if (!Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            { // ровно один документ — открываем файл и закрываем сразу
                using var file = File.OpenRead(path);
                return [Parse(Load(file, name), name)];
            }

            // в zip бывают приложения — берём только документы УПД
            using var zip = ZipFile.OpenRead(path);
            var documents = new List<SupplierInvoice>();
            foreach (var entry in zip.Entries
                .Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.Name.StartsWith("ON_NSCHFDOPPR", StringComparison.OrdinalIgnoreCase)))
            {
                using var stream = entry.Open();
                XDocument doc;
                // Load converts XML syntax errors to ServiceException, so unparsable entries are
                // skipped, while well-formed XML that is not a UPD is filtered out by IsUpd below.
                try { doc = Load(stream, name); }
                catch (ServiceException) { continue; } // приложения, HTML и т.п. — мимо

                if (IsUpd(doc))
                    documents.Add(Parse(doc, $"{name} ({entry.Name})"));
            }
            // An archive with no UPD entry fails instead of returning an empty list.
            return documents.Count > 0 ? documents
                : throw new ServiceException($"В архиве «{name}» нет файла УПД (ON_NSCHFDOPPR…xml).");
        }
        catch (IOException ex) { throw new ServiceException($"Файл «{name}» не открылся: {ex.Message}", ex); }
        catch (InvalidDataException ex) { throw new ServiceException($"Архив «{name}» повреждён: {ex.Message}", ex); }
    }

    private static XDocument Load(Stream stream, string name)
    {
        try { return XDocument.Load(stream); }
        catch (System.Xml.XmlException ex)
        {
            throw new ServiceException(
                $"Файл «{name}» — не XML ({ex.Message}). " +
                "Нужен УПД, скачанный из кабинета ЭДО (ON_NSCHFDOPPR….xml).", ex);
        }
    }

    /// <summary>УПД = есть документ с таблицей товаров.</summary>
    private static bool IsUpd(XDocument doc) =>
        doc.Root is { } root && Is(root, "Файл")
        && Child(root, "Документ") is { } document
        && Child(document, "ТаблСчФакт") is not null;

    internal static SupplierInvoice Parse(XDocument doc, string fileName)
    {
        if (!IsUpd(doc))
            throw new ServiceException(
                $"Файл «{fileName}» — не УПД: в нём нет документа с таблицей товаров (Файл → Документ → ТаблСчФакт).");
        // IsUpd has just confirmed that Документ and ТаблСчФакт exist, which the null-forgiving
        // operators rely on.
        var document = Child(doc.Root, "Документ")!;
        var header = Child(document, "СвСчФакт")
            ?? throw new ServiceException($"В УПД «{fileName}» нет сведений о документе (СвСчФакт) — номера и даты.");
        // Attr returns null for empty attributes, so the НомерСчФ fallback also covers an empty
        // НомерДок; a whitespace-only number is rejected after trimming.
        var number = (Attr(header, "НомерДок") ?? Attr(header, "НомерСчФ"))?.Trim();
        if (string.IsNullOrEmpty(number))
            throw new ServiceException($"В УПД «{fileName}» нет номера документа.");
        var date = SupplierParsing.Date(Attr(header, "ДатаДок") ?? Attr(header, "ДатаСчФ"));
        var (sellerName, sellerInn) = Seller(Child(header, "СвПрод"));

        var lines = new List<SupplierOrderLine>();
        // delivery sums service totals; declaredNds sums every item's tax, services included, as
        // the fallback for the document tax total.
        long delivery = 0, declaredNds = 0;
        foreach (var item in Child(document, "ТаблСчФакт")!.Elements().Where(e => Is(e, "СведТов")))
        {
            var title = Attr(item, "НаимТов")?.Trim() ?? "";
            var extra = Child(item, "ДопСведТов");
            var quantity = SupplierParsing.Quantity(Attr(item, "КолТов"));
            // Prefers the tax-inclusive value; otherwise it adds the item tax (0 if absent) to the
            // tax-exclusive value, and it stays null when neither value parses.
            var total = SupplierParsing.Kopecks(Attr(item, "СтТовУчНал"))
                ?? (SupplierParsing.Kopecks(Attr(item, "СтТовБезНДС")) is { } base0
                    ? base0 + (SupplierParsing.Kopecks(Child(Child(item, "СумНал"), "СумНал")?.Value) ?? 0)
                    : null);
            var nds = SupplierParsing.Kopecks(Child(Child(item, "СумНал"), "СумНал")?.Value) ?? 0;
            declaredNds += nds;

            // ПрТовРаб — признак товара/работы/услуги из протокола; а разные поставщики
            // оформляют доставку по-разному — подстрахуемся и названием
            if (Attr(extra, "ПрТовРаб") is "2" or "3"
                || title.StartsWith("доставк", StringComparison.CurrentCultureIgnoreCase)
                || title.StartsWith("транспортн", StringComparison.CurrentCultureIgnoreCase))
                delivery += total ?? 0; // услуги — это доставка в УПД
            else
            {
                // Only goods reach here; a quantity that fails the greater-than-zero check becomes
                // one unit, so the division below has a divisor.
                quantity = quantity is > 0 ? quantity : Qty.FromUnits(1);
                // Price is total × 1000 ÷ raw quantity value, rounded half away from zero: total
                // 1000 with value 3 gives 333333.33, stored as 333333. Without a total, ЦенаТов is
                // used, else 0.
                var price = total is { } sum
                    ? (long)Math.Round((decimal)sum * 1000 / quantity.Value, MidpointRounding.AwayFromZero)
                    : SupplierParsing.Kopecks(Attr(item, "ЦенаТов")) ?? 0;
                // Article comes from АртикулТов, then from an info field whose identifier contains
                // «артикул», then from КодТов; brand likewise tries three identifier fragments,
                // and the line name falls back to the article, then to an empty string.
                var article = (Attr(extra, "АртикулТов") ?? Info(item, "артикул") ?? Attr(extra, "КодТов"))?.Trim();
                var brand = (Info(item, "бренд") ?? Info(item, "производител") ?? Info(item, "марка"))?.Trim();
                lines.Add(new SupplierOrderLine(article ?? "", brand, title.Length > 0 ? title : article ?? "",
                    quantity.Value, price, null, false,
                    Unit: Unit(item, extra)));
            }
        }
        // A document holding only services fails here even though its delivery sum was computed.
        if (lines.Count == 0)
            throw new ServiceException($"В УПД № {number} («{fileName}») нет товаров — только работы и услуги.");
        // The ВсегоОпл totals row may be missing; the null-tolerant helpers then leave both
        // declared totals null, and the tax total falls back to declaredNds.
        var total2 = Child(Child(document, "ТаблСчФакт"), "ВсегоОпл");
        var declaredTotal = SupplierParsing.Kopecks(Child(Child(total2, "СумНалВсего"), "СумНал")?.Value);
        return new SupplierInvoice(
            new SupplierOrder(number, date, "УПД", lines, fileName, delivery,
                declaredTotal ?? declaredNds),
            sellerName, sellerInn,
            SupplierParsing.Kopecks(Attr(total2, "СтТовУчНалВсего")));
    }

    /// <summary>
    /// Tries a legal entity first, then an individual entrepreneur named by the nonblank surname,
    /// given name and patronymic prefixed with «ИП »; otherwise both values are null.
    /// </summary>
    private static (string? Name, string? Inn) Seller(XElement? seller)
    {
        var info = Child(seller, "ИдСв");
        if (Child(info, "СвЮЛУч") is { } org)
            return (Attr(org, "НаимОрг")?.Trim(), Attr(org, "ИННЮЛ")?.Trim());
        if (Child(info, "СвИП") is { } ip)
        {
            var fio = Child(ip, "ФИО");
            var person = string.Join(" ", new[] { Attr(fio, "Фамилия"), Attr(fio, "Имя"), Attr(fio, "Отчество") }
                .Where(p => !string.IsNullOrWhiteSpace(p)));
            return (person.Length > 0 ? "ИП " + person : null, Attr(ip, "ИННФЛ")?.Trim());
        }
        return (null, null);
    }

    /// <summary>Единица измерения: текст из документа, иначе код ОКЕИ (протокол пользует коды).</summary>
    private static string? Unit(XElement item, XElement? extra) =>
        (Attr(item, "НаимЕдИзм") ?? Attr(extra, "НаимЕдИзм"))?.Trim() is { Length: > 0 } named ? named
        : (Attr(item, "ОКЕИ_Тов")?.Trim()) switch
        {
            "796" => "шт", "112" => "л", "166" => "кг", "006" => "м",
            "715" => "пар", "839" => "компл", "778" => "упак",
            _ => null
        };

    /// <summary>Значение инфо-поля товара по смыслу: «бренд», «производител»…</summary>
    private static string? Info(XElement item, string what) =>
        item.Elements()
            .Where(e => Is(e, "ИнфПолФХЖ2") && (Attr(e, "Идентиф") ?? "")
                .Contains(what, StringComparison.CurrentCultureIgnoreCase))
            .Select(e => Attr(e, "Значен")?.Trim())
            .FirstOrDefault(value => !string.IsNullOrEmpty(value));

    /// <summary>
    /// Matching on LocalName ignores XML namespaces, so namespaced and plain documents are read
    /// alike.
    /// </summary>
    private static bool Is(XElement e, string name) => e.Name.LocalName == name;

    /// <summary>
    /// Returns the first matching child and accepts a null parent, which lets nested Child calls
    /// run without null checks.
    /// </summary>
    private static XElement? Child(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => Is(e, name));

    /// <summary>
    /// Empty attribute values count as missing, so every ?? fallback also skips empty attributes.
    /// </summary>
    private static string? Attr(XElement? e, string name) =>
        e?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value is { Length: > 0 } value
            ? value
            : null;
}
