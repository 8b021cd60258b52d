/*
 * Lists the client phrases the AI uses to guess a client. Each ClientPhrase is wrapped in a row
 * for display, and search matches either the words or the meaning. Add and edit open
 * ClientPhraseEditorViewModel on the same service, and delete works by the phrase's Id.
 */
using VelvoRix.Data.Entities;
using VelvoRix.Services.Ai;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка фраз, которыми AI угадывает клиента.</summary>
public sealed record ClientPhraseRow(ClientPhrase Phrase)
{
    /// <summary>
    /// Phrase.Words is stored split by '|'. For example, "brakes | pads" is shown as "brakes,
    /// pads".
    /// </summary>
    public string Words => string.Join(", ", Phrase.Words.Split('|').Select(w => w.Trim()));
    public string Meaning => Phrase.Meaning;
    public bool IsActive => Phrase.IsActive;
}

/// <summary>Фразы, по которым AI угадывает клиента,— чтобы новые можно было заводить, не пересобирая программу.</summary>
public class ClientPhrasesViewModel(ClientPhraseService phrases) : ListViewModel<ClientPhraseRow>
{
    protected override async Task<List<ClientPhraseRow>> LoadItemsAsync() =>
        (await phrases.ListAsync()).Select(p => new ClientPhraseRow(p)).ToList();

    protected override bool Matches(ClientPhraseRow item, string search) =>
        Has(item.Words, search) || Has(item.Meaning, search);

    protected override Task<EditorViewModel?> CreateEditorAsync(ClientPhraseRow? item) =>
        Task.FromResult<EditorViewModel?>(new ClientPhraseEditorViewModel(phrases, item?.Phrase));

    protected override Task DeleteItemAsync(ClientPhraseRow item) => phrases.DeleteAsync(item.Phrase.Id);

    protected override string DeleteQuestion(ClientPhraseRow item) =>
        "Удалить «" + item.Words + "» из словаря? Её можно будет вернуть из корзины. Если просто не нужна — снимите галочку «Используется».";
}
