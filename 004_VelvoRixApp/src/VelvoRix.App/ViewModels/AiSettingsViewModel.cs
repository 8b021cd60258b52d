/*
 * The AI settings screen view model. It runs a computer check, or reloads the last saved one, and
 * turns the result into fact rows, verdicts, advice and install recommendations. When a language
 * model is available it also shows the prompt drafts and the search-teaching progress. On a
 * server-base computer it lets the user mark this PC as the one that runs the model for the
 * others. LoadAsync is the entry point: it refreshes the rows, shows the saved check if nothing is
 * shown yet, then loads the machine state and then the prompts. The _loading flag keeps
 * LoadMachineAsync's own assignments from being written back through OnIsMachineChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.App.Views;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Настройки ИИ: обучение, подготовленная модель и проверка 1-в-1.</summary>
public partial class AiSettingsViewModel : ObservableObject, ILoadable
{
    private readonly PcCheckService _check;
    private readonly LanguageModelService _model;
    private readonly AiModelStore _store;
    private readonly AiPromptService _prompts;
    private readonly SummaryTextService _summary;
    private readonly SearchTeacherService _teacher;
    /// <summary>
    /// True only while LoadMachineAsync assigns CanBeMachine and IsMachine. OnIsMachineChanged then
    /// skips those updates instead of calling SetThisMachineAsync and reloading again.
    /// </summary>
    private bool _loading;

    [ObservableProperty] private IReadOnlyList<PcFactRow> _facts = [];
    [ObservableProperty] private IReadOnlyList<AiVerdict> _verdicts = [];
    [ObservableProperty] private IReadOnlyList<string> _advice = [];
    [ObservableProperty] private bool _showPrompts;
    [ObservableProperty] private bool _canAsk;
    [ObservableProperty] private bool _isTeaching;
    [ObservableProperty] private string? _teachText;
    [ObservableProperty] private string? _teachError;

    public AiSettingsViewModel(PcCheckService check, AiModelStore store, AiSetRows rows,
        LanguageModelService model, AppPaths paths, AiPromptService prompts, SummaryTextService summary, SearchTeacherService teacher)
    {
        _check = check;
        _model = model;
        _store = store;
        _prompts = prompts;
        _summary = summary;
        _teacher = teacher;
        // Each prompt row gets EditPromptAsync as its edit callback, so editing any draft goes
        // through this view model and reloads the list here.
        Prompts = AiPromptService.All.Select(d => new AiPromptRow(d, EditPromptAsync)).ToList();
        Rows = rows;
        ShowMachine = paths.IsServerBase;
        // These are weak subscriptions through PropertyChangedEventManager, filtered to
        // IsInstalled. The language row reloads machine and prompt state, and each package row
        // only re-raises the computed ShowPackages.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(rows.Language, OnLanguageRowChanged, nameof(AiSetRow.IsInstalled));
        foreach (var row in rows.Packages)
        {
            System.ComponentModel.PropertyChangedEventManager.AddHandler(row,
                (_, _) => OnPropertyChanged(nameof(ShowPackages)), nameof(AiSetRow.IsInstalled));
        }
    }

    private async void OnLanguageRowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Machine state loads before prompts, matching the order in LoadAsync.
        await LoadMachineAsync();
        await LoadPromptsAsync();
    }

    public AiSetRows Rows { get; }
    /// <summary>Наборы для пакета установки.</summary>
    public IReadOnlyList<AiSetRow> Packages => Rows.Packages;
    public IReadOnlyList<AiPromptRow> Prompts { get; }

    /// <summary>Подготовку обучения и черновики показываем только вместе с языковой моделью: без неё речь прогнать нельзя.</summary>
    private async Task LoadPromptsAsync()
    {
        LlmState state = await _model.StateAsync();
        // Drafts show whenever the model has any place, here or on another computer. CanAsk
        // separately decides whether the model can be queried now.
        ShowPrompts = state.Place != LlmPlace.None;
        CanAsk = state.CanAsk;
        foreach (AiPromptRow row in Prompts)
        {
            // Rows are checked one after another, with one awaited call per prompt key.
            row.IsChanged = await _prompts.IsChangedAsync(row.Def.Key);
        }
        await ShowTeachAsync();
    }

    private async Task ShowTeachAsync()
    {
        TeachState state = await _teacher.StateAsync();
        IsTeaching = state.Running;
        // The cases are tested in order: empty price list, fully done (Done >= Total), still
        // running, partial. For example, Total 120, Done 45 and not running gives the "Обучено 45
        // работ из 120" text.
        TeachText = state.Total == 0
            ? "В прайсе ещё нет работ."
            : state.Done >= state.Total
                ? $"Обучено на всём прайсе: {state.Done} работ. Новые и переименованные работы учатся сами, когда сервис закрыт."
                : state.Running
                    ? $"Учу поиск: готово {state.Done} работ из {state.Total}…"
                    : $"Обучено {state.Done} работ из {state.Total}. Остальные выучатся сами, когда сервис закрыт и компьютер включён, или по кнопке.";
    }

    /// <summary>Учим поиск на всём прайсе; экран обновляется, пока это идёт.</summary>
    [RelayCommand]
    private async Task Teach()
    {
        TeachError = null;
        IsTeaching = true;
        // The job is started without awaiting so the loop below can refresh progress while it
        // runs.
        Task job = _teacher.TeachNowAsync();
        try
        {
            while (!job.IsCompleted)
            {
                // This wakes when the job ends or after 3 seconds, whichever comes first. WhenAny
                // does not rethrow the job's failure, so each pass only refreshes the text and
                // IsTeaching.
                await Task.WhenAny(job, Task.Delay(3000));
                await ShowTeachAsync();
                IsTeaching = !job.IsCompleted;
            }
            // Awaiting the finished job rethrows its cancellation or ServiceException into the
            // catches below. Any other exception leaves the command.
            await job;
        }
        catch (OperationCanceledException)
        {
            // остановили — то, что успели, сохранено
        }
        catch (ServiceException ex)
        {
            TeachError = ex.Message;
        }
        // Reached after success, cancellation or ServiceException, so the final text shows what
        // was kept.
        IsTeaching = false;
        await ShowTeachAsync();
    }

    /// <summary>Останавливаем обучение: то, что выучено, остаётся.</summary>
    [RelayCommand]
    private void StopTeaching() => _teacher.Stop();

    /// <summary>Открывает черновик на правку; после сохранения список черновиков обновляется.</summary>
    private async Task EditPromptAsync(AiPromptRow row)
    {
        string text = await _prompts.TextAsync(row.Def.Key);
        MorningPart parts = await _prompts.MorningPartsAsync();
        LlmState state = await _model.StateAsync();
        // Asking the model from the editor needs a model that can answer, and it is never offered
        // for the "phrases" draft.
        bool asking = state.CanAsk && row.Def.Key != "phrases";
        if (EditDialog.Open(new AiPromptEditorViewModel(row.Def, text, parts, _prompts, _summary, asking)))
        {
            // The list reloads only when Open returns true, so closing the dialog otherwise leaves
            // the IsChanged marks as they were.
            await LoadPromptsAsync();
        }
    }

    /// <summary>Наборы показываем после проверки компьютера или когда что-то из них уже установлено.</summary>
    public bool ShowPackages => HasResult || Packages.Any(p => p.IsInstalled);

    /// <summary>Подготовку ИИ запускают только на сервере (базовый компьютер): скачанное лежит рядом с базой.</summary>
    public bool ShowMachine { get; }

    /// <summary>Модель здесь уже подготовлена — значит, этот компьютер может считать задачи.</summary>
    [ObservableProperty] private bool _canBeMachine;
    /// <summary>Отметка «считает модель» — как «этот компьютер печатает».</summary>
    [ObservableProperty] private bool _isMachine;
    [ObservableProperty] private string? _machineText;
    [ObservableProperty] private string? _machineError;

    private async Task LoadMachineAsync()
    {
        if (!ShowMachine) return; // у рабочей станции подготовки ИИ нет
        LlmState state = await _model.StateAsync();
        bool installed = _store.IsInstalled(AiCatalog.Language);
        _loading = true;
        CanBeMachine = installed;
        // Both the local install and the state naming this PC are needed. If the model is gone
        // here, the mark shows off even when the state still names this PC.
        IsMachine = installed && state.Machine == _model.ThisPcName;
        _loading = false;
        // The arms are tried top to bottom: own mark, then no machine chosen (with the local
        // install, then without), then another machine with a local copy, then another machine
        // online. Anything else falls back to OfflineText.
        MachineText = state switch
        {
            _ when IsMachine
                => "Этот компьютер считает задачи языковой модели и для остальных компьютеров, пока здесь открыта программа.",
            { Machine: null } when installed
                => "Для остальных компьютеров не считает никто. Этот считает свои задачи сам; чтобы считал и для остальных — отметьте.",
            { Machine: null }
                => "Компьютер с языковой моделью не отмечен: отметьте его там, где скачана «Языковая модель» и программа открыта весь день (обычно — главный).",
            { Machine: not null, Place: LlmPlace.Here }
                => $"Для остальных считает «{state.Machine}». Здесь модель скачана — этот компьютер считает свои задачи сам.",
            { Machine: not null, Online: true }
                => $"Языковая модель — на компьютере «{state.Machine}», он на связи: задачи этого компьютера считает он.",
            _ => LanguageModelService.OfflineText(state)
        };
    }

    [RelayCommand]
    private async Task Check()
    {
        IsChecking = true;
        Error = null;
        try
        {
            Show(await _check.RunAsync(), anew: true);
        }
        catch (Exception ex)
        {
            // Any exception from the check becomes Error text, and finally always clears
            // IsChecking.
            Error = "Проверить не удалось: " + ex.Message;
        }
        finally
        {
            IsChecking = false;
        }
    }

    private void Show(PcCheck result, bool anew)
    {
        PcFacts facts = result.Facts;
        // Null values show a "could not find out or measure" text. A card with OwnGb under 1 is
        // labelled built-in and unfit for AI: 0.5 gets that label, while 4 gives "своей памяти 4
        // ГБ".
        Facts =
        [
            new PcFactRow("Процессор", $"{facts.Cpu} · потоков: {facts.Threads}"),
            new PcFactRow("AVX2 (нужна для ИИ)", facts.Avx2 ? "есть" : "нет"),
            new PcFactRow("Память", $"{PcCheckRules.Gb(facts.TotalRam)}, свободно {(anew ? "сейчас" : "при проверке")} {PcCheckRules.Gb(facts.FreeRam)}"),
            new PcFactRow("Планок памяти", facts.MemorySticks is 1 ? "1 — работает в один канал"
                : facts.MemorySticks is { } n ? $"{n} — скорее всего, двухканальный режим" : "не удалось узнать"),
            new PcFactRow("Скорость памяти", facts.MemoryGbps is { } m ? $"около {m:0.#} ГБ/с" : "не удалось измерить"),
            new PcFactRow("Свободно на диске с данными", facts.FreeDisk is { } d ? PcCheckRules.Gb(d) : "не удалось узнать"),
            new PcFactRow("Видеокарта", facts.Cards is { Count: > 0 } cards
                ? string.Join("; ", cards.Select(c => c.OwnGb < 1
                    ? c.Name + " — встроенная, для ИИ не годится"
                    : $"{c.Name} — своей памяти {c.OwnGb:0.#} ГБ"))
                : "нет"),
        ];
        Verdicts = result.Verdicts;
        Advice = result.Advice;
        // A default timestamp means no check time is known, so no check line is shown.
        CheckedText = result.At == default
            ? null
            : $"Проверено {result.At:dd.MM.yyyy} в {result.At:HH:mm}";
        HasResult = true;
        // Recommend gets the same anew flag, so recommendations can tell a fresh check from a
        // stored one.
        Rows.Recommend(result, anew);
    }

    public async Task LoadAsync()
    {
        Rows.Refresh();
        // The saved check is read only while nothing is shown, so a check run in this session is
        // not replaced by an older one. Task.Run moves the read off the calling thread.
        if (!HasResult)
        {
            PcCheck? last = await Task.Run(_check.Last);
            if (last is not null)
            {
                Show(last, anew: false);
            }
        }
        await LoadMachineAsync();
        await LoadPromptsAsync();
    }

    async partial void OnIsMachineChanged(bool value)
    {
        if (_loading)
        {
            return;
        }
        MachineError = null;
        try
        {
            // A ServiceException becomes MachineError, and other exceptions are not caught here.
            await _model.SetThisMachineAsync(value);
        }
        catch (ServiceException ex)
        {
            MachineError = ex.Message;
        }
        // The reload runs whether or not saving failed, so the checkbox returns to the state the
        // service reports.
        await LoadMachineAsync();
    }

    [ObservableProperty] private bool _isChecking;
    [ObservableProperty] private bool _hasResult;
    [ObservableProperty] private string? _checkedText;
    [ObservableProperty] private string? _error;

    /// <summary>
    /// ShowPackages and CheckButton are computed from HasResult, so their change notices are raised
    /// by hand here.
    /// </summary>
    partial void OnHasResultChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowPackages));
        OnPropertyChanged(nameof(CheckButton));
    }

    /// <summary>После проверки кнопка предлагает проверить компьютер заново.</summary>
    public string CheckButton => HasResult ? "Проверить заново" : "Проверить этот компьютер";
}
