using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media.Imaging;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Support;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Serilog;

namespace VelvoRix.App.ViewModels;

/// <summary>One entry in the chat: who wrote, when and what.</summary>
/// <param name="Id">Message number on the server; <c>0</c> for one that is on its way.</param>
/// <param name="FromSupport"><c>true</c> when the developer answered.</param>
/// <param name="Text">The text.</param>
/// <param name="Meta">Who and when wrote it.</param>
/// <param name="Files">How many screenshots are attached to it.</param>
public sealed record SupportMessageItem(long Id, bool FromSupport, string Text, string Meta, int Files = 0)
{
    /// <summary>What is attached to the message as text: how many screenshots.</summary>
    /// <returns>E.g. «📎 Снимков экрана: 2».</returns>
    public string FilesText => Files switch
    {
        0 => "",
        1 => "📎 Снимок экрана",
        _ => $"📎 Снимков экрана: {Files}",
    };
}

/// <summary>A screenshot prepared to be sent, together with its thumbnail.</summary>
/// <param name="Image">What is going to be sent.</param>
/// <param name="Thumbnail">A small copy to show next to the text box.</param>
public sealed record SupportAttachmentItem(SupportImage Image, BitmapSource? Thumbnail);

/// <summary>The chat with the developer about bugs and ideas — an ordinary page of the window.</summary>
/// <param name="support">The conversation itself.</param>
public sealed partial class SupportViewModel(SupportChatService support) : ObservableObject
{
    private readonly SupportChatService _support = support;

    /// <summary>
    /// Used by When, so month names and formats are Russian whatever the system culture is.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    /// <summary>
    /// The highest message Id seen so far. The next refresh asks the service only for what came
    /// after it.
    /// </summary>
    private long _last;
    /// <summary>
    /// Stops a refresh from starting while another one is still waiting for the service.
    /// </summary>
    private bool _refreshing;

    /// <summary>The messages of the conversation, in order.</summary>
    public ObservableCollection<SupportMessageItem> Messages { get; } = [];

    /// <summary>Screenshots ready to be sent with the question.</summary>
    public ObservableCollection<SupportAttachmentItem> Attachments { get; } = [];

    /// <summary>Whether anything has been attached at all.</summary>
    public bool HasAttachments => Attachments.Count > 0;

    /// <summary>What is being written but not sent yet.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand)), NotifyPropertyChangedFor(nameof(DraftEmpty))]
    public partial string Draft { get; set; } = "";

    /// <summary>Whether there is anything in it — a screenshot on its own is also a question.</summary>
    public bool DraftEmpty => Draft.Length == 0;

    /// <summary>Whether a question is being sent right now.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial bool Busy { get; set; }

    /// <summary>The message next to the form while it is being sent and when it fails.</summary>
    [ObservableProperty]
    public partial string Status { get; set; } = "";

    /// <summary>Whether <see cref="Status" /> is a problem rather than just a record.</summary>
    [ObservableProperty]
    public partial bool StatusIsError { get; set; }

    /// <summary>What is going to be sent «to the developer — for free» with the question.</summary>
    [ObservableProperty]
    public partial string AboutText { get; set; } = "";

    /// <summary>Whether there is anything here — the cue and the «write» are what is shown instead.</summary>
    public bool IsEmpty => Messages.Count == 0;

    /// <summary>Whether a new message has arrived — the page scrolls to it.</summary>
    public event EventHandler? Added;

    /// <summary>Opens the chat: who’s asking and what history there is.</summary>
    public async Task LoadAsync()
    {
        try
        {
            var (program, license, icon) = await _support.AboutAsync();
            // When the program name is blank, it is left out together with its trailing comma.
            var what = string.IsNullOrWhiteSpace(program) ? "" : program.Trim() + ", ";
            // A license number takes precedence. Without one, an icon value starting with "trial"
            // means the trial period, and anything else means no key.
            var licenseText = license is { } id ? $"лицензия №{id}"
                : icon.StartsWith("trial", StringComparison.Ordinal) ? "пробный период" : "без ключа";
            AboutText = $"С вопросом уйдут: {what}версия {SupportChatService.Version}, {licenseText} и номер этого компьютера — " +
                "чтобы было видно, кто спрашивает. Из базы программа ничего не добавляет; снимок экрана уходит, только если вы его приложили, — на нём может быть видно клиентов. ";
        }
        catch (Exception caught) when (caught is not OutOfMemoryException)
        {
            // If this fails, AboutText stays as it was and the history below is still loaded.
            Log.Warning(caught, "What goes with a question to the support is not known");
        }

        // This runs after the about part whether or not that part failed.
        await RefreshAsync();
    }

    /// <summary>Asks for what appeared since the last time — with no window up, nothing is asked.</summary>
    public async Task RefreshAsync()
    {
        // An overlapping call returns at once and does not wait for the running refresh to finish.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            Add(await _support.LoadAsync(_last));
            // A successful load clears only the connection error; other errors stay until
            // something replaces them.
            if (StatusIsError && Status.StartsWith("Нет связи", StringComparison.Ordinal))
            {
                SetStatus("");
            }
        }
        catch (ServiceException caught)
        {
            // A load error is shown only when nothing is on screen yet or no error is already
            // shown, so an earlier error, for example from sending, is not overwritten.
            if (Messages.Count == 0 || !StatusIsError)
            {
                SetStatus(caught.Message, true);
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>Whether there is anything to send — not while one is still going.</summary>
    private bool CanSend => !Busy && (!string.IsNullOrWhiteSpace(Draft) || Attachments.Count > 0);

    /// <summary>Attaches what is on the clipboard — a screenshot, or what was copied from Explorer.</summary>
    /// <returns>Whether there is a picture there at all; if there is not, Ctrl+V is passed on to the box as usual.</returns>
    public bool PasteFromClipboard()
    {
        IReadOnlyList<SupportImage> pictures;
        try
        {
            pictures = SupportImages.FromClipboard();
        }
        catch (ServiceException caught)
        {
            SetStatus(caught.Message, true);
            // Returns true so Ctrl+V is still treated as handled and the box does not also get the
            // paste after the error.
            return true;
        }

        foreach (var picture in pictures)
        {
            AddImage(picture);
        }

        // False only when no picture was found, and then the key goes on to the text box.
        return pictures.Count > 0;
    }

    /// <summary>Attaches files—dragged onto the chat or picked—taking only the ones that are pictures.</summary>
    /// <param name="paths">What was dragged in or chosen.</param>
    public void AddFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths.Where(SupportImages.IsImageFile))
        {
            try
            {
                if (!AddImage(SupportImages.FromFile(path)))
                {
                    // Stops at the first image refused for the limit, so the same message is not
                    // set once per remaining file. A file that fails to read does not stop the
                    // others.
                    return;
                }
            }
            catch (ServiceException caught)
            {
                SetStatus(caught.Message, true);
            }
        }
    }

    [RelayCommand]
    private void Attach()
    {
        // The caption lists fixed extensions, while the pattern itself is built from
        // SupportImages.Extensions.
        var dialog = new OpenFileDialog
        {
            Title = "Снимок экрана для разработчика",
            Filter = "Картинки (*.png;*.jpg;*.jpeg;*.bmp;*.gif)|"
                     + string.Join(";", SupportImages.Extensions.Select(e => "*" + e)),
            Multiselect = true,
        };
        // ShowDialog returns a nullable bool; both null and false mean nothing was picked.
        if (dialog.ShowDialog() is not true)
        {
            return;
        }

        AddFiles(dialog.FileNames);
    }

    [RelayCommand]
    private void RemoveAttachment(SupportAttachmentItem? item)
    {
        if (item is not null && Attachments.Remove(item))
        {
            AttachmentsChanged();
        }
    }

    /// <summary>Adds a screenshot into what is going to be sent unless they want too many of them.</summary>
    /// <param name="image">What is being added.</param>
    /// <returns>Whether it was added — the list of them is finite.</returns>
    private bool AddImage(SupportImage image)
    {
        // No more than 3 screenshots go with one question, and the status text repeats the same
        // limit.
        if (Attachments.Count >= 3)
        {
            SetStatus($"Не больше {3} снимков в одном вопросе — остальные отправьте следующим.", true);
            return false;
        }

        Attachments.Add(new SupportAttachmentItem(image, SupportImages.Thumbnail(image)));
        AttachmentsChanged();
        // Once an image is accepted, an earlier error such as the limit message no longer applies.
        if (StatusIsError)
        {
            SetStatus("");
        }

        return true;
    }

    /// <summary>What changes when a screenshot arrives or is removed from what is going to be sent.</summary>
    private void AttachmentsChanged()
    {
        // Both HasAttachments and CanSend read Attachments.Count, and the collection does not
        // notify them on its own.
        OnPropertyChanged(nameof(HasAttachments));
        SendCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task Send()
    {
        // Setting Busy disables SendCommand through CanSend until the finally block.
        Busy = true;
        SetStatus("Отправляю…");
        try
        {
            var message = await _support.SendAsync(Draft, Attachments.Select(a => a.Image).ToList());
            // Add moves _last up to the sent message's Id, so the old value is put back. Example:
            // _last is 10, a reply 12 arrives unseen, and the sent message gets 14. Without the
            // restore, the next load asks after 14 and never gets 12. The sent message's own Id is
            // skipped later as a duplicate.
            var last = _last;
            Add([message]);
            _last = last;
            Draft = "";
            Attachments.Clear();
            AttachmentsChanged();
            // Once the developer has answered anything, the "answer will come here" hint is no
            // longer shown.
            SetStatus(Messages.Any(m => m.FromSupport) ? "" : "Вопрос отправлен. Ответ придёт сюда — обычно в течение дня.");
        }
        catch (ServiceException caught)
        {
            SetStatus(caught.Message, true);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>Lines received — skipping what is already there, which happens when two are asked about at once.</summary>
    /// <param name="messages">What was said, in order.</param>
    private void Add(IEnumerable<SupportMessage> messages)
    {
        var grew = false;
        foreach (var message in messages)
        {
            // _last advances even for duplicates, so they are not asked for again.
            _last = Math.Max(_last, message.Id);
            // The same message can come from a refresh and from Send, and it is matched by Id.
            if (Messages.Any(m => m.Id == message.Id))
            {
                continue;
            }

            Messages.Add(new SupportMessageItem(
                message.Id,
                message.FromSupport,
                message.Text,
                (message.FromSupport ? "Разработчик" : "Вы") + " · " + When(message.Time),
                message.Files));
            grew = true;
        }

        // With nothing new, neither IsEmpty is notified nor does the page scroll.
        if (!grew)
        {
            return;
        }

        OnPropertyChanged(nameof(IsEmpty));
        Added?.Invoke(this, EventArgs.Empty);
    }

    private void SetStatus(string text, bool error = false)
    {
        Status = text;
        StatusIsError = error;
    }

    /// <summary>How a moment looks: just a time, or the time and the date when it is from another day.</summary>
    /// <param name="time">When.</param>
    /// <returns>For instance «12:41» or «10 мая, 12:41».</returns>
    private static string When(DateTime time) =>
        time.Date == DateTime.Today ? time.ToString("HH:mm", Ru) : time.ToString("d MMMM, HH:mm", Ru);
}
