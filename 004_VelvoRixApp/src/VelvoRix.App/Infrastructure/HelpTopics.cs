using VelvoRix.App.ViewModels;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Разделы справки. Id — якорь страницы в <c>Help/index.html</c>; у страницы и документа это имя
/// их модели без «ViewModel».
/// </summary>
public static class HelpTopics
{
    public static readonly HelpTopic Start = new("start", "Начало работы",
        ["Слева — разделы программы, справа — открытая страница.", "F1 открывает справку по открытой странице."]);

    public static readonly HelpTopic Limited = new("limited", "Ограниченный вход",
        ["Под этим входом открыта только часть разделов.", "Остальное откроет вход сотрудника с нужными правами."]);

    /// <summary>Раздел по его id; у неизвестного — только id и заголовок начала.</summary>
    public static HelpTopic ById(string id) =>
        id == Start.Id ? Start : id == Limited.Id ? Limited : Start with { Id = id, Hints = [] };

    /// <summary>Раздел страницы или документа в окне.</summary>
    public static HelpTopic For(object? page) => page switch
    {
        null => Start,
        DocumentViewModel document => new(IdOf(document), document.Title, []),
        _ => ById(IdOf(page)),
    };

    private static string IdOf(object page) => page.GetType().Name.Replace("ViewModel", "");
}
