using System.Windows;
using System.Windows.Threading;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Одна строка набора на странице «Распознавание записи» — своя кнопка, свой ход
/// скачивания: речевой набор можно держать, а большой языковый скачать, удалив
/// речевой.
/// </summary>
public partial class AiSetRow : ObservableObject
{
    private readonly AiSet _set;
    private readonly AiModelStore _store;
    private readonly Action _release;
    private readonly Func<string>? _installedNote;
    private CancellationTokenSource? _cancel;

    public AiSetRow(AiSet set, AiModelStore store, Action release, Func<string>? installedNote = null)
    {
        _set = set;
        _store = store;
        _release = release;
        _installedNote = installedNote;
        _status = "";
        _canSelect = true;
    }

    public AiSet Set => _set;
    public string Name => _set.Name;
    public string Summary => _set.Summary;

    /// <summary>
    /// Below 100 MB the size shows in whole megabytes: 52 428 800 bytes gives «50 МБ». Larger sizes
    /// go to PcCheckRules.Gb.
    /// </summary>
    public string SizeText =>
        "Загрузка — " +
        (_set.DownloadSize < 100L * 1024 * 1024
            ? $"{_set.DownloadSize / 1_048_576.0:0} МБ"
            : PcCheckRules.Gb(_set.DownloadSize));

    /// <summary>Родной набор для той же задачи — обновляется и удаляется
    /// вместе с этим; языковая модель и её версия для карты.</summary>
    public AiSetRow? Companion { get; init; }
    public bool HasCompanion => Companion != null;

    [ObservableProperty]
    private bool _isInstalled;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private int _percent;
    [ObservableProperty]
    private string _status;
    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private bool _isSelected;
    /// <summary>Можно отметить к скачиванию или нет — нельзя, когда набор не прошёл
    /// проверку компьютера.</summary>
    [ObservableProperty]
    private bool _canSelect;
    /// <summary>Почему рекомендован именно этот набор, или почему нет — под его строкой.</summary>
    [ObservableProperty]
    private string? _advice;
    /// <summary>Приговор проверки: <c>null</c> — набор ей ещё не оценён.</summary>
    [ObservableProperty]
    private AiFit? _fit;

    /// <summary>На «Скачать» нельзя нажать — он уже стоит; и нельзя, пока идёт
    /// его скачивание.</summary>
    public bool CanDownload => !IsInstalled && !IsBusy;

    /// <summary>Можно поставить галочку: набор разрешён проверкой, ещё не стоит
    /// и не скачивается.</summary>
    public bool IsTickable => CanSelect && !IsInstalled && !IsBusy;

    /// <summary>Собрать состояние по диску заново: стоит, недокачан, свободно.</summary>
    public void Refresh()
    {
        IsInstalled = _store.IsInstalled(_set);
        // Only the installed flag is taken from disk while a download runs; the status line is
        // left alone so the progress text is not overwritten.
        if (IsBusy)
        {
            return;
        }
        var partial = _store.SizeOnDisk(_set);
        Status = IsInstalled
            ? _installedNote?.Invoke() ?? "Скачано и проверено"
            : partial > 0
                ? $"Скачано {partial * 100 / Math.Max(1L, _set.DownloadSize)} % — докачается с этого места"
                : "Не скачано";
        Companion?.Refresh();
    }

    [RelayCommand]
    private Task Download() => DownloadAsync();

    /// <summary>Путь, не только кнопка, — для скачивания нескольких наборов подряд.</summary>
    public async Task<bool> DownloadAsync()
    {
        // A second start while busy returns false, and the batch loop treats that as a stop.
        if (IsBusy)
        {
            return false;
        }
        Error = null;
        IsBusy = true;
        // A new source for each download. Cancel treats a null source as "nothing running".
        _cancel = new CancellationTokenSource();
        // Progress<T> reports to the context it was created on, so the percent and status are set
        // there.
        var progress = new Progress<AiProgress>(p =>
        {
            Percent = p.Percent;
            Status = $"Скачиваю… {p.Percent} % из " +
                     (p.Total < 100L * 1024 * 1024
                         ? $"{p.Total / 1_048_576.0:0} МБ"
                         : PcCheckRules.Gb(p.Total));
        });
        Log.Information("AI set {Set}: download started", _set.Id);
        try
        {
            Status = "Скачиваю…";
            await _store.DownloadAsync(_set, progress, _cancel.Token);
            Log.Information("AI set {Set}: downloaded", _set.Id);
            return true;
        }
        catch (OperationCanceledException)
        {
            Log.Information("AI set {Set}: download cancelled", _set.Id);
            return false;
        }
        catch (ServiceException ex)
        {
            Log.Warning("AI set {Set}: {Message}", _set.Id, ex.Message);
            Error = ex.Message;
            return false;
        }
        finally
        {
            // IsBusy must drop before Refresh, otherwise Refresh returns early and the status
            // stays at «Скачиваю…».
            IsBusy = false;
            _cancel = null;
            Refresh();
        }
    }

    /// <summary>Отменить идущее скачивание; без скачивания только пишет в журнал.</summary>
    [RelayCommand]
    public void Cancel()
    {
        Log.Information("AI set {Set}: «Отменить» (a download running: {Running})",
            _set.Id, _cancel != null);
        _cancel?.Cancel();
    }

    [RelayCommand]
    private void Delete()
    {
        var also = Companion != null
            ? " — и версию для видеокарты"
            : "";
        if (!Dialogs.Confirm(
                $"Удалить «{_set.Name}» с этого компьютера{also}? Функции набора выключатся; скачать можно снова.", false))
        {
            return;
        }
        Error = null;
        try
        {
            // The set's users are released before its files are removed.
            _release();
            _store.Delete(_set);
            // Вместе с родным набором уходит родная карта: «Удалить» на одной
            // строке — про эту задачу целиком.
            if (Companion is { IsInstalled: true })
            {
                // The card version is removed only if it is installed, so a missing one raises
                // nothing.
                _store.Delete(Companion.Set);
            }
        }
        catch (ServiceException ex)
        {
            Error = ex.Message;
        }
        // The tick is cleared even when deletion failed.
        IsSelected = false;
        Refresh();
    }

    partial void OnIsInstalledChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(IsTickable));
        // Only the switch to installed sets the tick. Uninstalling does not clear it here.
        if (value)
        {
            // Только что поставленный набор помечается сам. Другую галочку это не
            // выключает.
            IsSelected = true;
        }
    }

    partial void OnIsBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanDownload));
        OnPropertyChanged(nameof(IsTickable));
    }

    partial void OnCanSelectChanged(bool value) => OnPropertyChanged(nameof(IsTickable));
}

/// <summary>
/// Все наборы страницы «Распознавание записи» и скачивание отмеченных разом.
/// Отметки ставит проверка компьютера через <see cref="Recommend"/>.
/// </summary>
public sealed partial class AiSetRows : ObservableObject
{
    private readonly AiModelStore _store;
    private bool _cancelled;
    /// <summary>Рекомендация по проверке уже легла: повтор проверки без
    /// <c>anew</c> отметки человека не трогает.</summary>
    private bool _recommended;

    public AiSetRows(AiModelStore store, SpeechService speech, SmartSearchService search,
        LlmHost host, GpuService gpu)
    {
        _store = store;
        // Версия языковой модели для видеокарты: карта есть — у неё своя строка,
        // и она скачивается и удаляется вместе с языковой моделью.
        var card = gpu.Card;
        if (card != null)
        {
            // A copy of the catalog entry with its own summary. The catalog entry stays as it is.
            Card = new AiSetRow(AiCatalog.LanguageGpu with
                {
                    Summary = $"Версия для видеокарты {card.Name} ({card.OwnGb:0.#} ГБ своей памяти): модель считает на ней втрое быстрее, процессор остаётся программе."
                },
                store,
                () => { speech.Release(); search.Release(); host.Stop(); },
                installedNote: () =>
                    store.GpuFailure(card) == null
                        ? "Скачано — языковая модель считает на видеокарте"
                        // Сбой карты — единственный след, что искать в журнале.
                        : "Видеокарта не подошла — языковая модель считает на процессоре (подробности — в журнале программы). Попробовать снова: «Не использовать» и «Скачать».");
        }
        Language = new AiSetRow(
            AiCatalog.Language,
            store,
            release: () => { speech.Release(); search.Release(); host.Stop(); },
            installedNote: () => host.UsableCard is { } usable
                ? $"Скачано и проверено · считает видеокарта {usable.Name}"
                : "Скачано и проверено · считает процессор")
        {
            Companion = Card
        };
        var basic = new AiSetRow(
            AiCatalog.Base,
            store,
            release: () => { speech.Release(); search.Release(); host.Stop(); },
            installedNote: () => search.ModelNote);
        // Состояние модели поиска может смениться в фоне — базовая строка
        // обновляется по событию.
        search.ModelStateChanged += () => Application.Current?.Dispatcher.BeginInvoke(
            (Action)basic.Refresh);
        Packages = [basic, Language];
        // Without a card nothing is subscribed.
        Card?.PropertyChanged += (_, e) =>
        {
            // Скачанная версия для карты — языковая модель встаёт на неё, и строка
            // должна сказать это.
            if (e.PropertyName == nameof(AiSetRow.IsInstalled))
            {
                Language.Refresh();
            }
        };
        // All adds the card row to Packages, for cancelling and for watching the button. Ticking,
        // recommending and refreshing use Packages only.
        All = Card == null ? Packages : new List<AiSetRow>(Packages) { Card };
        foreach (var row in All)
        {
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(AiSetRow.IsSelected) or nameof(AiSetRow.IsInstalled)
                    or nameof(AiSetRow.IsBusy))
                {
                    OnPropertyChanged(nameof(CanDownload));
                }
            };
        }
    }

    public IReadOnlyList<AiSetRow> Packages { get; }
    public AiSetRow Language { get; }
    public AiSetRow? Card { get; }
    public IReadOnlyList<AiSetRow> All { get; }

    [ObservableProperty]
    private bool _isBusy;
    partial void OnIsBusyChanged(bool value) => OnPropertyChanged(nameof(CanDownload));

    /// <summary>Кнопка «Скачать» доступна, когда ничего не скачивается и отмечен
    /// хотя бы один не скачанный набор.</summary>
    public bool CanDownload => !IsBusy && Packages.Any(p => p.IsSelected && !p.IsInstalled && !p.IsBusy);

    /// <summary>Собрать каждый набор по диску заново.</summary>
    public void Refresh()
    {
        // The card row is refreshed through Language.Companion.
        foreach (var row in Packages)
        {
            row.Refresh();
        }
    }

    /// <summary>
    /// Рекомендация по проверке: каждый набор получает вердикт и совет, отмечается
    /// только подошедший. <paramref name="anew"/> — разложить отметки заново; без
    /// него отметки ставятся только при первой рекомендации.
    /// </summary>
    public void Recommend(PcCheck check, bool anew)
    {
        foreach (var row in Packages)
        {
            var fit = check.FitFor(row.Set);
            row.Fit = fit;
            // Warn stays tickable but is not ticked. Only Reject blocks the tick.
            row.CanSelect = fit != AiFit.Reject;
            row.Advice = fit switch
            {
                AiFit.Ok when row.Set.Id == "llm"
                    && check.Facts.Cards is { } cards
                    && GpuRules.Fit(cards) is { } card
                    // Не пустой совет: «подходит» про модель значит и то, что на карте.
                    => $"Подходит этому компьютеру: считает видеокарта {card.Name} — её версия скачается вместе с моделью",
                AiFit.Ok => "Подходит этому компьютеру",
                AiFit.Warn => "Будет медленно на этом компьютере (почему — в проверке выше); отметьте, если всё равно нужно",
                _ => "Этот компьютер не потянет (почему — в проверке выше)"
            };
            // Ticks are laid out only on the first recommendation or with anew. Installed or
            // downloading rows keep their tick.
            if ((anew || !_recommended) && !row.IsInstalled && !row.IsBusy)
            {
                row.IsSelected = fit == AiFit.Ok;
            }
        }
        // The flag is set after the loop, so every row gets ticks on the first call.
        _recommended = true;
    }

    [RelayCommand]
    private async Task Download()
    {
        IsBusy = true;
        _cancelled = false;
        try
        {
            // The list is copied first because each download changes IsInstalled and IsSelected.
            // Rows go in Packages order: the base set, then the language model.
            foreach (var row in Packages.Where(p => p.IsSelected && !p.IsInstalled).ToList())
            {
                // The flag is checked as well, because a row can finish successfully right after
                // «Отменить» was pressed.
                if (!await row.DownloadAsync() || _cancelled)
                {
                    return; // отменили или ошибка — остальное не скачиваем
                }
            }
            // Версия для видеокарты скачивается вслед за языковой моделью той же
            // кнопкой.
            var card = Card;
            // The card version is never in Packages. It is fetched only here, once the language
            // model is on disk, whether or not that row was ticked this time.
            if (card != null && !card.IsInstalled && Language.IsInstalled && !_cancelled)
            {
                await card.DownloadAsync();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // The flag goes up before the rows are cancelled, so the batch loop stops even if the
        // current row has already finished.
        _cancelled = true;
        foreach (var row in All.Where(r => r.IsBusy))
        {
            row.Cancel();
        }
    }
}
