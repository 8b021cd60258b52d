/*
 * Lets the user pick how long order photos are kept and shows where they are stored. LoadAsync
 * selects the term matching the saved KeepDays; Save writes the chosen term through
 * OrderPhotoService and reports the result or the service error in Status.
 */
using VelvoRix.Services;
using VelvoRix.Services.Photos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Настройки фотофиксации (вкладка «Дополнения»): срок хранения снимков.</summary>
public partial class PhotoSettingsViewModel(OrderPhotoService photos, ThisPc pc, AppPaths paths) : ObservableObject
{
    public sealed record TermItem(int Days, string Name);

    /// <summary>
    /// Built once from PhotoSettings.Terms, each day count paired with its display text.
    /// </summary>
    public IReadOnlyList<TermItem> Terms { get; } = PhotoSettings.Terms
        .Select(d => new TermItem(d, PhotoSettings.TermText(d))).ToList();

    [ObservableProperty] private TermItem? _selectedTerm;
    [ObservableProperty] private string? _status;

    /// <summary>Где хранятся снимки: в базе на сервере, на этом компьютере или на компьютере
    /// с телефоном приёмки.</summary>
    public string PlaceText =>
        paths.IsServerBase
            ? "Снимки хранятся в базе на сервере — их видно на всех компьютерах и на телефонах приёмки. В ежедневные резервные копии базы они не входят (каждая копия выросла бы на сотни мегабайт); при восстановлении базы из копии снимки остаются."
            : MaxQrOnPhone.HasPhone
                ? "Снимки хранятся на этом компьютере («" + pc.Name + "») — к нему привязан телефон приёмки: папка photos рядом с базой. В саму базу и её копии они не попадают — так база не разрастается."
                : "Снимки хранятся на компьютере, к которому привязан телефон приёмки (Настройки → «Телефон приёмки»): папка photos рядом с базой. Здесь телефон не привязан — на этом компьютере снимки видно только числом.";

    public async Task LoadAsync()
    {
        var settings = await photos.GetSettingsAsync();
        // A stored KeepDays that is not among the terms falls back to the fourth term, so Terms
        // needs at least four entries.
        SelectedTerm = Terms.FirstOrDefault(t => t.Days == settings.KeepDays) ?? Terms[3];
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // With nothing selected, PhotoSettings.Default.KeepDays is saved.
            await photos.SaveSettingsAsync(new PhotoSettings(SelectedTerm?.Days ?? PhotoSettings.Default.KeepDays));
            Status = $"Сохранено: снимки хранятся {SelectedTerm?.Name} после выдачи машины.";
        }
        catch (ServiceException e) { Status = e.Message; }
    }
}
