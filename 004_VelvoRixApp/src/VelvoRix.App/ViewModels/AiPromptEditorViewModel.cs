/*
 * Edits a single AI prompt and, for the morning summary only, the checkboxes that pick which parts
 * go into it. The constructor loads the text and a MorningPart mask. The mask is split into four
 * bool properties, and Parts joins them back together for both the trial run and saving. Try sends
 * the current unsaved text through the summary service and shows the result. SaveAsync checks the
 * input first, then stores the text, and the parts only for the morning prompt.
 */
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Окно для одного задания (промта). У утренней сводки — ещё и что в неё брать.
/// </summary>
public partial class AiPromptEditorViewModel : EditorViewModel
{
    private readonly AiPromptDef _def;
    private readonly AiPromptService _prompts;
    private readonly SummaryTextService _summary;

    public AiPromptEditorViewModel(AiPromptDef def, string text, MorningPart parts, AiPromptService prompts, SummaryTextService summary, bool canTry)
    {
        _def = def;
        _prompts = prompts;
        _summary = summary;
        Text = text;
        CanTry = canTry;
        // Non-morning prompts also get their parts loaded, but those are never read back or saved.
        Set(parts);
    }

    public override string Title => _def.Title;

    /// <summary>Широкое: задания длинные, в восемь строк — мучение.</summary>
    public override double DialogWidth => 720;

    public string Hint => _def.Hint;

    /// <summary>
    /// This flag controls resetting the checkboxes, the empty-selection check and saving the parts.
    /// </summary>
    public bool IsMorning => _def.Key == AiPromptService.KeyOf(SummaryTask.Morning);

    public bool CanTry { get; }

    [ObservableProperty]
    public partial string Text { get; set; }

    /// <summary>Что брать в утреннюю сводку (галки осмысленны только у неё; у остальных просто не читаются).</summary>
    [ObservableProperty]
    public partial bool Give { get; set; }

    [ObservableProperty]
    public partial bool Watch { get; set; }

    [ObservableProperty]
    public partial bool Record { get; set; }

    [ObservableProperty]
    public partial bool Yesterday { get; set; }

    [ObservableProperty]
    public partial bool IsTrying { get; set; }

    [ObservableProperty]
    public partial string? TryError { get; set; }

    [ObservableProperty]
    public partial IReadOnlyList<string> TrySentences { get; set; } = [];

    [ObservableProperty]
    public partial string? TryNote { get; set; }

    private void Set(MorningPart parts)
    {
        Give = parts.HasFlag(MorningPart.Give);
        Watch = parts.HasFlag(MorningPart.Watch);
        Record = parts.HasFlag(MorningPart.Record);
        Yesterday = parts.HasFlag(MorningPart.Yesterday);
    }

    /// <summary>
    /// Example: with Give and Yesterday checked and the others cleared, the mask is Give |
    /// Yesterday.
    /// </summary>
    private MorningPart Parts => (Give ? MorningPart.Give : 0)
                                 | (Watch ? MorningPart.Watch : 0)
                                 | (Record ? MorningPart.Record : 0)
                                 | (Yesterday ? MorningPart.Yesterday : 0);

    /// <summary>Как было — на случай испорченного промта. У утренней сводки сбрасываются и галки.</summary>
    [RelayCommand]
    private void Reset()
    {
        Text = _def.Default;
        if (IsMorning)
        {
            // Resetting leaves Give and Watch checked and clears Record and Yesterday.
            Set(MorningPart.Give | MorningPart.Watch);
        }
    }

    [RelayCommand]
    private async Task Try()
    {
        // Results from the previous trial are cleared before the await, so they do not show while
        // the new run is in progress.
        IsTrying = true;
        TryError = null;
        TrySentences = [];
        TryNote = null;

        try
        {
            // Uses the edited text and checkboxes as they are now, so a prompt can be tried before
            // it is saved.
            SummaryText text = await _summary.TryAsync(_def.Key, Text, Parts);
            TrySentences = text.Sentences;
            // If Dropped is 2, the second message appears and reports 2 removed sentences.
            TryNote = text.Dropped == 0
                ? "Все числа сверены с данными программы."
                : $"Все числа сверены; убрано фраз с числами не из данных: {text.Dropped}.";

            if (text.Sentences.Count == 0)
            {
                TryError = "Модель не написала ничего, что сошлось бы с данными. Попробуйте изменить задание.";
            }
        }
        catch (ServiceException ex)
        {
            // Only ServiceException is caught here; other exceptions propagate, and finally still
            // clears IsTrying.
            TryError = ex.Message;
        }
        finally
        {
            IsTrying = false;
        }
    }

    protected override async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Text))
        {
            throw new ServiceException("Напишите задание или нажмите «Вернуть как было».");
        }

        // The other prompts skip this check because their parts are never stored.
        if (IsMorning && Parts == MorningPart.None)
        {
            throw new ServiceException("Отметьте, что брать в сводку.");
        }

        // The text is saved first, so if saving the parts fails, the new text is already stored.
        await _prompts.SaveAsync(_def.Key, Text);

        if (IsMorning)
        {
            await _prompts.SaveMorningPartsAsync(Parts);
        }
    }
}
