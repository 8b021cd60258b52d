using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Documents;

/// <summary>A generated UPD file: its name and the exact bytes of the XML.</summary>
/// <param name="FileName">Name of the .xml file without the path.</param>
/// <param name="Content">The document in the Windows-1251 code table.</param>
public sealed record UpdXmlFile(string FileName, byte[] Content);

/// <summary>
/// An electronic UPD in the format 5.03 — what is sent to a counterparty through EDO so they
/// don't have to enter the document by hand.
/// </summary>
/// <remarks>
/// The XML is built on the same <see cref="ClosingDocument"/> as the printed UPD — the numbers,
/// the VAT and the signer are one and the same, so what a customer receives by EDO matches the
/// paper copy.
/// </remarks>
public static class UpdXml
{
    /// <summary>The FTS version of the format (the attribute ВерсФорм).</summary>
    public const string FormatVersion = "5.03";

    /// <summary>The embedded schema of the format.</summary>
    private const string SchemaResource = "VelvoRix.Services.Resources.ON_NSCHFDOPPR_1_997_01_05_03_05.xsd";

    /// <summary>The name of the non-financial factual document in the 5.03 classifier.</summary>
    private const string TransferDocument =
        "Документ об отгрузке товаров (выполнении работ), передаче имущественных прав"
        + " (документ об оказании услуг)";

    /// <summary>The name of the invoice and transfer document in the 5.03 classifier.</summary>
    private const string InvoiceAndTransferDocument =
        "Счет-фактура и документ об отгрузке товаров (выполнении работ), передаче имущественных прав"
        + " (документ об оказании услуг)";

    private static readonly Lazy<XmlSchemaSet> Schema = new(LoadSchema);

    static UpdXml()
    {
        // The 5.03 format is in Windows-1251, and encoding 1251 needs a provider for code pages.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// The function of the electronic UPD (/Файл/Документ/@Функция) for the VAT mode and the
    /// closing documents, or null if this pair has no electronic document.
    /// </summary>
    public static UpdFunction? FunctionFor(VatMode vat, ClosingDocs docs) => (vat, docs) switch
    {
        (VatMode.None, ClosingDocs.Upd) => UpdFunction.Transfer,
        (VatMode.None, _) => null,
        (_, ClosingDocs.Upd) => UpdFunction.InvoiceAndTransfer,
        _ => UpdFunction.Invoice
    };

    /// <summary>
    /// What is missing for the electronic document — empty when it can be created. The signer's
    /// ФИО is parsed from the settings text, the rest comes from the seller and the buyer.
    /// </summary>
    public static List<string> Problems(ClosingDocument doc)
    {
        var problems = new List<string>();
        var person = PersonName.Parse(doc.SignerName);
        if (person is null || !person.IsFull)
        {
            problems.Add(doc.Seller.Kind == PartyKind.Entrepreneur
                ? "Укажите в реквизитах ФИО предпринимателя полностью "
                  + "(Настройки → Реквизиты → «Руководитель»)."
                : "Укажите в реквизитах ФИО руководителя полностью: он подписывает электронный документ.");
        }

        problems.AddRange(PartyProblems(doc.Seller, "Реквизиты"));
        problems.AddRange(PartyProblems(doc.Buyer, "Клиент"));
        return problems;
    }

    /// <summary>
    /// The file of one closing document: same numbers and lines as the print. Validated against
    /// the 5.03 schema before it leaves, so an invalid file is reported here.
    /// </summary>
    public static UpdXmlFile Create(ClosingDocument doc, UpdFunction function, string program,
        DateTime now, Guid id)
    {
        var problems = Problems(doc);
        if (problems.Count > 0)
        {
            throw new ServiceException(string.Join(Environment.NewLine, problems));
        }

        if (function != UpdFunction.Transfer && !doc.WithVat)
        {
            throw new ServiceException(
                "Счёт-фактуру составляет только плательщик НДС: в реквизитах выбрано «Без НДС».");
        }

        var name = FileName(doc, now, id);
        using var sink = new MemoryStream();
        var settings = new XmlWriterSettings { Encoding = Encoding.GetEncoding(1251), Indent = true };
        using (var w = XmlWriter.Create(sink, settings))
        {
            w.WriteStartDocument();
            w.WriteStartElement("Файл");
            w.WriteAttributeString("ИдФайл", name);
            w.WriteAttributeString("ВерсФорм", FormatVersion);
            w.WriteAttributeString("ВерсПрог", Cut(program, 40));
            WriteDocument(w, doc, function, now);
            w.WriteEndElement();
            w.WriteEndDocument();
        }

        var content = sink.ToArray();
        Validate(content);
        return new UpdXmlFile(name + ".xml", content);
    }

    /// <summary>The file name by the format: participants, date, guid, «0_0_0_0_0_00».</summary>
    public static string FileName(ClosingDocument doc, DateTime now, Guid id) =>
        $"ON_NSCHFDOPPR_000{ParticipantId(doc.Buyer)}_000{ParticipantId(doc.Seller)}_{now:yyyyMMdd}_{id:D}_0_0_0_0_0_00";

    private static void WriteDocument(XmlWriter w, ClosingDocument doc, UpdFunction function, DateTime now)
    {
        w.WriteStartElement("Документ");
        w.WriteAttributeString("КНД", "1115131");
        w.WriteAttributeString("Функция", function switch
        {
            UpdFunction.Invoice => "СЧФ",
            UpdFunction.InvoiceAndTransfer => "СЧФДОП",
            _ => "ДОП"
        });
        if (function != UpdFunction.Invoice)
        {
            w.WriteAttributeString("ПоФактХЖ", TransferDocument);
            w.WriteAttributeString("НаимДокОпр", DocumentName(function));
        }

        w.WriteAttributeString("ДатаИнфПр", Date(now));
        w.WriteAttributeString("ВремИнфПр", now.ToString("HH.mm.ss", CultureInfo.InvariantCulture));
        w.WriteAttributeString("НаимЭконСубСост", Cut(doc.Seller.Name + ", ИНН/КПП " + doc.Seller.InnKpp, 1000));

        w.WriteStartElement("СвСчФакт");
        w.WriteAttributeString("НомерДок", doc.Number.ToString(CultureInfo.InvariantCulture));
        w.WriteAttributeString("ДатаДок", Date(doc.Date));
        WriteParty(w, "СвПрод", doc.Seller);
        if (doc.HasParts)
        {
            w.WriteStartElement("ГрузОт");
            w.WriteElementString("ОнЖе", "он же");
            w.WriteEndElement();
            WriteParty(w, "ГрузПолуч", doc.Buyer);
        }

        if (function == UpdFunction.InvoiceAndTransfer)
        {
            WriteDocumentRef(w, "ДокПодтвОтгрНом", DocumentName(function),
                doc.Number.ToString(CultureInfo.InvariantCulture), doc.Date);
        }
        else if (function == UpdFunction.Invoice)
        {
            if (doc.HasWorks)
            {
                WriteDocumentRef(w, "ДокПодтвОтгрНом", "Акт", doc.Number.ToString(CultureInfo.InvariantCulture), doc.Date);
            }

            if (doc.HasParts)
            {
                WriteDocumentRef(w, "ДокПодтвОтгрНом", "Товарная накладная", doc.Number.ToString(CultureInfo.InvariantCulture), doc.Date);
            }
        }

        WriteParty(w, "СвПокуп", doc.Buyer);
        w.WriteStartElement("ДенИзм"); // The only currency the document is priced in: the rouble.
        w.WriteAttributeString("КодОКВ", "643");
        w.WriteAttributeString("НаимОКВ", "Российский рубль");
        w.WriteEndElement();
        w.WriteEndElement(); // СвСчФакт

        WriteTable(w, doc);

        if (function != UpdFunction.Invoice)
        {
            WriteTransfer(w, doc);
        }

        WriteSigner(w, doc);
        w.WriteEndElement(); // Документ
    }

    private static void WriteTable(XmlWriter w, ClosingDocument doc)
    {
        w.WriteStartElement("ТаблСчФакт");
        foreach (var line in doc.Lines)
        {
            w.WriteStartElement("СведТов");
            w.WriteAttributeString("НомСтр", line.Number.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("НаимТов", Cut(line.FullName, 2000));
            w.WriteAttributeString("ОКЕИ_Тов", line.Unit.Code);
            w.WriteAttributeString("НаимЕдИзм", line.Unit.Name);
            w.WriteAttributeString("КолТов", Quantity(line.Quantity));
            w.WriteAttributeString("ЦенаТов", Sum(line.PriceNet));
            w.WriteAttributeString("СтТовБезНДС", Sum(line.Net));
            w.WriteAttributeString("НалСт", doc.RateText);
            w.WriteAttributeString("СтТовУчНал", Sum(line.Gross));
            w.WriteStartElement("ДопСведТов");
            w.WriteAttributeString("ПрТовРаб", line.Kind == LineKind.Part ? "1" : "2");
            if (line.Article is not null)
            {
                w.WriteAttributeString("АртикулТов", Cut(line.Article, 50));
            }

            w.WriteEndElement();
            w.WriteStartElement("Акциз");
            w.WriteElementString("БезАкциз", "без акциза");
            w.WriteEndElement();
            WriteTax(w, "СумНал", doc.WithVat ? line.Vat : null);
            w.WriteEndElement(); // СведТов
        }

        w.WriteStartElement("ВсегоОпл");
        w.WriteAttributeString("СтТовБезНДСВсего", Sum(doc.NetTotal));
        w.WriteAttributeString("СтТовУчНалВсего", Sum(doc.GrossTotal));
        WriteTax(w, "СумНалВсего", doc.WithVat ? doc.VatTotal : null);
        w.WriteEndElement();
        w.WriteEndElement(); // ТаблСчФакт
    }

    /// <summary>The fact of handing over the goods / the works.</summary>
    private static void WriteTransfer(XmlWriter w, ClosingDocument doc)
    {
        w.WriteStartElement("СвПродПер");
        w.WriteStartElement("СвПер");
        var operation = doc.HasWorks
            ? doc.HasParts
                ? "Работы выполнены, товары переданы"
                : "Работы выполнены"
            : "Товары переданы";
        w.WriteAttributeString("СодОпер", operation);
        w.WriteAttributeString("ДатаПер", Date(doc.Date));
        WriteDocumentRef(w, "ОснПер", doc.BasisName, doc.BasisNumber, doc.BasisDate);
        if (doc.Seller.Kind == PartyKind.Entrepreneur && PersonName.Parse(doc.SignerName) is { } fio)
        {
            w.WriteStartElement("СвЛицПер");
            w.WriteStartElement("РабОргПрод");
            w.WriteAttributeString("Должность", Cut(doc.SignerPosition, 255));
            WriteName(w, fio);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        w.WriteEndElement();
        w.WriteEndElement(); // СвПродПер
    }

    private static void WriteSigner(XmlWriter w, ClosingDocument doc)
    {
        var fio = PersonName.Parse(doc.SignerName)!; // Problems() have already proved it's full
        w.WriteStartElement("Подписант");
        w.WriteAttributeString("Должн", Cut(doc.SignerPosition, 255));
        w.WriteAttributeString("ТипПодпис", "1");
        w.WriteAttributeString("СпосПодтПолном", "1");
        WriteName(w, fio);
        w.WriteEndElement();
    }

    private static void WriteParty(XmlWriter w, string element, DocumentParty party)
    {
        w.WriteStartElement(element);
        w.WriteStartElement("ИдСв");
        switch (party.Kind)
        {
            case PartyKind.Company:
                w.WriteStartElement("СвЮЛУч");
                w.WriteAttributeString("НаимОрг", Cut(party.Name, 1000));
                w.WriteAttributeString("ИННЮЛ", party.Inn);
                if (party.Kpp is not null)
                {
                    w.WriteAttributeString("КПП", party.Kpp);
                }

                w.WriteEndElement();
                break;
            case PartyKind.Entrepreneur:
                w.WriteStartElement("СвИП");
                w.WriteAttributeString("ИННФЛ", party.Inn);
                if (party.Ogrn is { Length: 15 } ogrn)
                {
                    w.WriteAttributeString("ОГРНИП", ogrn);
                    if (party.OgrnDate is { } registered)
                    {
                        w.WriteAttributeString("ДатаОГРНИП", Date(registered));
                    }
                }

                WriteName(w, party.Person!); // Problems() have already proved it's there
                w.WriteEndElement();
                break;
            default:
                w.WriteStartElement("СвФЛУч");
                if (party.Inn is { Length: 12 } fizInn)
                {
                    w.WriteAttributeString("ИННФЛ", fizInn);
                }

                if (party.Person is { } fio)
                {
                    WriteName(w, fio);
                }
                else
                {
                    w.WriteAttributeString("ИныеСвед", Cut(party.Name, 255));
                }

                w.WriteEndElement();
                break;
        }

        w.WriteEndElement(); // ИдСв

        if (party.Address is { Length: > 0 } address)
        {
            w.WriteStartElement("Адрес");
            w.WriteStartElement("АдрИнф");
            w.WriteAttributeString("КодСтр", "643");
            w.WriteAttributeString("НаимСтран", "РОССИЯ");
            w.WriteAttributeString("АдрТекст", Cut(address, 1000));
            w.WriteEndElement();
            w.WriteEndElement();
        }

        if (party.Account is { Length: > 0 } account)
        {
            w.WriteStartElement("БанкРекв");
            w.WriteAttributeString("НомерСчета", account);
            w.WriteStartElement("СвБанк");
            if (party.BankName is { Length: > 0 } bank)
            {
                w.WriteAttributeString("НаимБанк", Cut(bank, 1000));
            }

            if (party.Bik is { Length: 9 } bik)
            {
                w.WriteAttributeString("БИК", bik);
            }

            if (party.CorrAccount is { Length: > 0 } corr)
            {
                w.WriteAttributeString("КорСчет", corr);
            }

            w.WriteEndElement();
            w.WriteEndElement();
        }

        var phone = party.Phone is { Length: > 0 };
        var email = party.Email is { Length: > 0 };
        if (phone || email)
        {
            w.WriteStartElement("Контакт");
            if (phone)
            {
                w.WriteElementString("Тлф", Cut(party.Phone!, 255));
            }

            if (email)
            {
                w.WriteElementString("ЭлПочта", Cut(party.Email!, 255));
            }

            w.WriteEndElement();
        }

        w.WriteEndElement();
    }

    private static void WriteDocumentRef(XmlWriter w, string element, string name, string number, DateTime date)
    {
        w.WriteStartElement(element);
        w.WriteAttributeString("РеквНаимДок", Cut(name, 255));
        w.WriteAttributeString("РеквНомерДок", number);
        w.WriteAttributeString("РеквДатаДок", Date(date));
        w.WriteEndElement();
    }

    /// <summary>
    /// The 5.03 БезНДС/СумНал choice: «без НДС» when there is no VAT, otherwise the VAT sum.
    /// </summary>
    private static void WriteTax(XmlWriter w, string element, long? vat)
    {
        w.WriteStartElement(element);
        if (vat is { } sum)
        {
            w.WriteElementString("СумНал", Sum(sum));
        }
        else
        {
            w.WriteElementString("БезНДС", "без НДС");
        }

        w.WriteEndElement();
    }

    private static void WriteName(XmlWriter w, PersonName person)
    {
        w.WriteStartElement("ФИО");
        w.WriteAttributeString("Фамилия", Cut(person.Last, 60));
        w.WriteAttributeString("Имя", Cut(person.First, 60));
        if (person.Middle is { Length: > 0 } middle)
        {
            w.WriteAttributeString("Отчество", Cut(middle, 60));
        }

        w.WriteEndElement();
    }

    private static IEnumerable<string> PartyProblems(DocumentParty party, string where)
    {
        switch (party.Kind)
        {
            case PartyKind.Company:
                if (party.Inn is not { Length: 10 } || !RequisitesValidator.IsValidInn(party.Inn))
                {
                    yield return where + ": у организации «" + party.Name + "» нужен верный ИНН из 10 цифр.";
                }
                else if (party.Kpp is not { Length: 9 })
                {
                    yield return where + ": у организации «" + party.Name + "» нужен КПП из 9 цифр.";
                }

                break;
            case PartyKind.Entrepreneur:
                if (!RequisitesValidator.IsValidInn(party.Inn))
                {
                    yield return where + ": у предпринимателя «" + party.Name + "» нужен верный ИНН из 12 цифр.";
                }
                else if (party.Person is null)
                {
                    yield return where + ": напишите название предпринимателя как «ИП Фамилия Имя Отчество».";
                }

                break;
        }

        if (party.Kind != PartyKind.Person && string.IsNullOrWhiteSpace(party.Address))
        {
            yield return where + ": у «" + party.Name + "» не указан адрес.";
        }
    }

    private static string DocumentName(UpdFunction function) =>
        function switch
        {
            UpdFunction.InvoiceAndTransfer => InvoiceAndTransferDocument,
            _ => TransferDocument,
        };

    /// <summary>
    /// The participant id in the file name. It is derived from the requisites with a fixed bit
    /// pattern, so the same participant keeps a stable, well-formed name.
    /// </summary>
    private static Guid ParticipantId(DocumentParty party)
    {
        var bytes = MD5.HashData(Encoding.UTF8.GetBytes($"{party.Inn}/{party.Kpp}/{party.Name}"));
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x30); // RFC 4122 version 3
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes, bigEndian: true);
    }

    private static void Validate(byte[] content)
    {
        var errors = new List<string>();
        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = Schema.Value
        };
        settings.ValidationEventHandler += (_, e) => errors.Add(e.Message);
        using (var reader = XmlReader.Create(new MemoryStream(content), settings))
        {
            while (reader.Read())
            {
            }
        }

        if (errors.Count > 0)
        {
            throw new ServiceException(
                "Файл для ЭДО не прошёл проверку по схеме ФНС:" + Environment.NewLine
                + string.Join(Environment.NewLine, errors.Take(5)));
        }
    }

    private static XmlSchemaSet LoadSchema()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResource)
            ?? throw new InvalidOperationException("The schema of the format 5.03 is not embedded.");
        var set = new XmlSchemaSet();
        using var reader = XmlReader.Create(stream);
        set.Add(null, reader);
        set.Compile();
        return set;
    }

    /// <summary>
    /// The FTS date format dd.MM.yyyy, over the invariant culture so the machine locale
    /// doesn't change it.
    /// </summary>
    private static string Date(DateTime date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>Rouble sums of the file are with the point and two digits.</summary>
    private static string Sum(long kopecks) => (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>The quantity, thousandths — up to three decimal places.</summary>
    private static string Quantity(long thousandths) =>
        (thousandths / 1000m).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>A schema length limit — the values are only cut.</summary>
    private static string Cut(string value, int max) => value.Length <= max ? value : value.Substring(0, max);
}
