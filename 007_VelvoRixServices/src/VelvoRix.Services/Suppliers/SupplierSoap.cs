using System.Xml;
using System.Xml.Linq;

namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Обвязка SOAP — общая для поставщиков, API которых собрано на одном стеке. Запросы
/// собираются руками, без WSDL: тело прямо в POST.
/// </summary>
internal static class SupplierSoap
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>Конверт. <paramref name="ns"/> — пространство имён услуги, как в её Namespace.</summary>
    public static string Envelope(XNamespace ns, string operation, params object[] content)
    {
        var envelope = new XElement(Soap + "Envelope",
            new XAttribute(XNamespace.Xmlns + "soap", Soap.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XElement(Soap + "Body",
                new XElement(ns + operation, content.Select(c => Qualify(ns, c)))));
        // XElement.ToString never writes a declaration, so it is prepended by hand.
        // DisableFormatting keeps the body on one line.
        return new XDeclaration("1.0", "utf-8", null) + Environment.NewLine + envelope.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Поле запроса. Элементы без пространства имён при сборке конверта переносятся
    /// в пространство услуги.
    /// </summary>
    public static XElement Field(string name, object? value) => new(name, value);

    /// <summary>
    /// Recursive. Only names with no namespace are moved into ns; already qualified names and all
    /// attributes stay as they are.
    /// </summary>
    private static XElement Requalified(XElement element, XNamespace ns) =>
        new(element.Name.Namespace == XNamespace.None ? ns + element.Name.LocalName : element.Name,
            element.Attributes(),
            element.Nodes().Select(n => n is XElement e ? Requalified(e, ns) : n));

    /// <summary>
    /// Разбор ответа без привязки к имени корневого элемента: у разных операций свои имена
    /// корня, поэтому нужные элементы ищутся по имени на любой глубине. Ошибка услуги
    /// возвращается текстом из Fault; неразборчивый ответ — пустым документом.
    /// </summary>
    public static (XDocument Doc, string? Fault) Read(string body)
    {
        XDocument doc;
        // An unparseable body comes back as (null, null), so Doc must be checked before use.
        try { doc = XDocument.Parse(body); }
        catch (XmlException) { return (null!, null); }

        // Fault is found at any depth regardless of namespace. Its text is taken from faultstring,
        // then Text, then the whole element value.
        var fault = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Fault");
        return fault == null
            ? (doc, null)
            : (doc, (Text(fault, "faultstring") ?? Text(fault, "Text") ?? fault.Value).Trim());
    }

    /// <summary>
    /// Matching is by local name only, ignoring case, at any depth; the first match in document
    /// order wins.
    /// </summary>
    public static XElement? Find(this XContainer root, string name) =>
        root.Descendants().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<XElement> All(this XContainer root, string name) =>
        root.Descendants().Where(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Текст дочернего элемента по первому совпавшему имени (имена поставщика разнятся).</summary>
    public static string? Text(this XElement parent, params string[] names)
    {
        foreach (var name in names)
        {
            var element = parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Elements marked xsi:nil="true", and empty ones, are skipped, and the next name is
            // tried.
            if (element == null || element.Attribute(Xsi + "nil")?.Value == "true") { continue; }

            var value = element.Value.Trim();
            if (value.Length > 0) { return value; }
        }

        return null;
    }

    /// <summary>Элемент или список элементов переносится в пространство услуги; прочее — как есть.</summary>
    internal static object Qualify(XNamespace ns, object item) => item switch
    {
        XElement element => Requalified(element, ns),
        IEnumerable<XElement> elements => elements.Select(e => Requalified(e, ns)).ToList(),
        _ => item,
    };
}
