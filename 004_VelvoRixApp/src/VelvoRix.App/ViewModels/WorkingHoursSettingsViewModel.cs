/*
 * Edits the weekly schedule and the list of posts on one settings page. Each day becomes a
 * WorkingDayRow holding its times as text, and Save parses them back into DaySchedule values.
 * Posts are kept in an ObservableCollection whose order is the column order. Each reorder is
 * written to the service immediately, while add, edit and delete reload the list from the service
 * and then restore a selection.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using VelvoRix.App.Infrastructure;
using VelvoRix.App.Views;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Одна строка расписания — день недели со своими часами.
/// </summary>
public partial class WorkingDayRow : ObservableObject
{
    public WorkingDayRow(DaySchedule day)
    {
        Day = day.Day;
        // The ru-RU day name is title-cased, so "понедельник" becomes "Понедельник". This caption
        // also labels parse errors.
        Caption = Cap(CultureInfo.GetCultureInfo("ru-RU").DateTimeFormat.GetDayName(day.Day));
        IsWorking = day.IsWorking;
        OpenText = WorkingHours.Format(day.Open);
        CloseText = WorkingHours.Format(day.Close);
    }

    public DayOfWeek Day { get; }
    public string Caption { get; }
    [ObservableProperty] public partial bool IsWorking { get; set; }

    /// <summary>Текстом, не TimeSpan: конвертер времени не липнет к пустым и кривым значениям.</summary>
    [ObservableProperty] public partial string OpenText { get; set; }
    [ObservableProperty] public partial string CloseText { get; set; }

    private static string Cap(string dayName)
        => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(dayName);
}

/// <summary>Рабочее время и посты — временные шкалы раздела «Запись».</summary>
public partial class WorkingHoursSettingsViewModel(
    WorkingHoursService workingHours, PostOrderService postOrder,
    NamedReferenceService<Post> posts) : ObservableObject, ILoadable
{
    public async Task LoadAsync()
    {
        Days = (await workingHours.GetAsync()).Days.Select(d => new WorkingDayRow(d)).ToList();
        await LoadPostsAsync();
    }

    [RelayCommand]
    private void CopyMonday()
    {
        var pattern = Days[0];
        // The first row's times are copied to each later working row. Days off keep their own
        // text.
        foreach (var day in Days.Skip(1).Where(d => d.IsWorking))
        {
            day.OpenText = pattern.OpenText;
            day.CloseText = pattern.CloseText;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        Status = null;
        try
        {
            // Every row is parsed before anything is saved, so one bad time cancels the whole
            // save.
            await workingHours.SaveAsync(Days.Select(d => new DaySchedule(d.Day, d.IsWorking,
                Time(d, d.OpenText, "открытие", WorkingHours.DefaultOpen),
                Time(d, d.CloseText, "закрытие", WorkingHours.DefaultClose))).ToList());
            // LoadAsync also clears PostsStatus and rebuilds the rows from the saved schedule.
            await LoadAsync();
            Error = null; Status = "Рабочее время сохранено — раздел «Запись» строится по нему.";
        }
        catch (ServiceException ex) { Error = ex.Message; }
    }

    // Выходной с пустым полем получает часы по умолчанию.
    private static TimeSpan Time(WorkingDayRow day, string text, string what, TimeSpan fallback)
        => day.IsWorking || !string.IsNullOrWhiteSpace(text)
            ? WorkingHours.ParseTime(text, $"{day.Caption}, {what}") : fallback;

    /// <summary>Посты сервиса — колонки раздела «Запись».</summary>
    public ObservableCollection<Post> Posts { get; } = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(MoveUpCommand), nameof(MoveDownCommand), nameof(EditPostCommand), nameof(DeletePostCommand))]
    public partial Post? SelectedPost { get; set; }

    [ObservableProperty] public partial string? PostsStatus { get; set; }

    bool HasPost => SelectedPost is not null;
    /// <summary>
    /// With three posts, the one at index 0 cannot move up and the one at index 2 cannot move down.
    /// </summary>
    bool CanMoveUp => SelectedPost is not null && Posts.IndexOf(SelectedPost) > 0;
    bool CanMoveDown => SelectedPost is not null && Posts.IndexOf(SelectedPost) < Posts.Count - 1;

    [RelayCommand]
    private async Task AddPost()
    {
        // The list reloads only when the dialog reports a save, and the last post is selected.
        if (EditDialog.Open(PostEditor(null)))
            await LoadPostsAsync(last: true);
    }

    [RelayCommand(CanExecute = nameof(HasPost))]
    private async Task EditPost()
    {
        if (SelectedPost is { } post && EditDialog.Open(PostEditor(post)))
            await LoadPostsAsync(post.Id);
    }

    [RelayCommand(CanExecute = nameof(HasPost))]
    private async Task DeletePost()
    {
        // The post is captured here, so its name is still available for the status after the
        // reload.
        if (SelectedPost is not { } post || !Dialogs.Confirm($"Удалить пост «{post.Name}»? Записи на нём останутся, его можно будет вернуть из корзины."))
            return;
        try
        {
            await posts.DeleteAsync(post.Id);
            await LoadPostsAsync();
            PostsStatus = $"Пост «{post.Name}» удалён.";
        }
        catch (ServiceException ex) { Dialogs.Warning(ex.Message); }
    }

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp() => Move(-1);

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown() => Move(1);

    // Через ObservableCollection.Move — без перестроения сетки, выделенная строка остаётся видимой.
    private void Move(int step)
    {
        if (SelectedPost is not { } post)
            return;
        var from = Posts.IndexOf(post);
        Posts.Move(from, from + step);
        // The same object is reassigned, and the generated setter skips equal values, so the two
        // commands are notified by hand.
        SelectedPost = post;
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
        SaveOrder();
    }

    /// <summary>
    /// Fire-and-forget: the current Ids are sent in display order, and the status is set once the
    /// call returns.
    /// </summary>
    private async void SaveOrder()
    {
        await postOrder.SaveOrderAsync(Posts.Select(p => p.Id).ToList());
        PostsStatus = "Порядок сохранён — так колонки и встанут в «Записи», слева направо.";
    }

    private async Task LoadPostsAsync(int? keepId = null, bool last = false)
    {
        Posts.Clear();
        foreach (var post in await postOrder.OrderedAsync(false))
            Posts.Add(post);
        // The keepId match wins, then the first post. If keepId is null, nothing matches, so the
        // first post is taken. An empty list leaves the selection null.
        SelectedPost = last ? Posts.LastOrDefault()
            : Posts.FirstOrDefault(p => p.Id == keepId) ?? Posts.FirstOrDefault();
        PostsStatus = null;
    }

    /// <summary>
    /// A new post passes 0 as its id and starts active. The Flag checkbox is written to IsActive on
    /// save.
    /// </summary>
    private NameEditorViewModel PostEditor(Post? post) => new(post is null ? "Новый пост" : post.Name, "Название поста", post?.Name,
        e => posts.SaveAsync(post?.Id ?? 0, e.Name, p => p.IsActive = e.Flag))
    {
        FlagCaption = "Работает (колонка в разделе «Запись»)",
        Flag = post?.IsActive ?? true,
    };

    [ObservableProperty] public partial List<WorkingDayRow>? Days { get; set; }

    [ObservableProperty] public partial string? Error { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
}
