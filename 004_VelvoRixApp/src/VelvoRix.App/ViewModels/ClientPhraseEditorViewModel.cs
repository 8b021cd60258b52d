/*
 * Edits one client phrase, which is a set of word variants plus a meaning, and previews how search
 * would expand a query with it. The editor shows one variant per line, while the stored form and
 * the form that is saved join the variants with "|". Each change to the words, the meaning or the
 * trial text rebuilds the preview from the current unsaved fields. Saving sends those fields along
 * with the phrase's id.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Ai;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

public partial class ClientPhraseEditorViewModel : EditorViewModel
{
    private readonly ClientPhraseService _phrases;
    private readonly ClientPhrase? _phrase;

    public ClientPhraseEditorViewModel(ClientPhraseService phrases, ClientPhrase? phrase)
    {
        _phrases = phrases;
        _phrase = phrase;
        // Stored variants split onto separate lines, e.g. "мотор|двиг" becomes two editor lines.
        Words = phrase?.Words.Replace("|", "\n") ?? "";
        Meaning = phrase?.Meaning ?? "";
        IsActive = phrase?.IsActive ?? true;
        Check = "";
        TryText = "";
        Example();
    }

    /// <summary>
    /// Takes the first stored variant, not the edited text, e.g. "мотор|двиг" gives "Как говорят:
    /// мотор".
    /// </summary>
    public override string Title =>
        _phrase is null ? "Новая строка словаря" : "Как говорят: " + _phrase.Words.Split('|')[0].Trim();

    public override double DialogWidth => 620;

    [ObservableProperty] public partial string Words { get; set; }
    [ObservableProperty] public partial string Meaning { get; set; }
    [ObservableProperty] public partial bool IsActive { get; set; }

    /// <summary>Пробный запрос для предпросмотра строки.</summary>
    [ObservableProperty] public partial string TryText { get; set; }

    /// <summary>Результат предпросмотра строки.</summary>
    [ObservableProperty] public partial string Check { get; set; }

    /// <summary>Строки редактора, склеенные через «|».</summary>
    private string WordsLine => string.Join("|", Words.Split('\n').Select(l => l.TrimEnd('\r')));

    /// <summary>
    /// Each of these three edits recomputes Check.
    /// </summary>
    partial void OnWordsChanged(string value) => Example();
    partial void OnMeaningChanged(string value) => Example();
    partial void OnTryTextChanged(string value) => Example();

    private void Example()
    {
        // The trial text wins; otherwise the first editor line, trimmed, is the sample query.
        var q = !string.IsNullOrWhiteSpace(TryText)
            ? TryText
            : Words.Split('\n').FirstOrDefault()?.Trim() ?? "";
        // With no query or no meaning there is nothing to preview, so Check is cleared.
        if (q.Length == 0 || string.IsNullOrWhiteSpace(Meaning)) { Check = ""; return; }

        // Expands against this single phrase only, so the preview reflects the unsaved edit in
        // isolation.
        var expanded = SmartSearchService.Expand(q,
            new[] { new ClientPhraseData(ClientPhraseService.CleanWords(WordsLine), Meaning.Trim()) });
        // An unchanged result means no variant expanded the query, so a warning is shown instead.
        Check = expanded == q
            ? $"«{q}» — строка не сработает: ни один вариант не совпадает с началом слова."
            : $"Поиск по «{q}» будет искать: {expanded}";
    }

    /// <summary>
    /// Id 0 marks a new phrase; Meaning is sent untrimmed, unlike in the preview.
    /// </summary>
    protected override async Task SaveAsync()
        => await _phrases.SaveAsync(new ClientPhraseEdit(_phrase?.Id ?? 0, WordsLine, Meaning, IsActive));
}
