/*
 * Drives the messaging settings screen. LoadAsync turns the stored settings into one editable row
 * per settable message kind, plus quiet-hour text and QR flags. It then refreshes the bot status
 * line and loads the latest 100 journal entries. The token and check commands pass the injected
 * bot factory to the service, and a saved token also starts the host. Save builds a new settings
 * record from the rows and fields, keeps the values this screen does not edit from the last load,
 * and then reloads. ServiceException messages become the Status text instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

public partial class MessagesSettingsViewModel(ClientMessageService messages, IMaxBotFactory factory, MessengerHost host) : ObservableObject
{
    private readonly ClientMessageService _messages = messages;
    private readonly IMaxBotFactory _factory = factory;
    private readonly MessengerHost _host = host;

    public ObservableCollection<MessageKindRow> Kinds { get; } = [];
    [ObservableProperty] public partial string? TokenInput { get; set; }
    [ObservableProperty] public partial string BotText { get; set; } = "";
    [ObservableProperty] public partial bool BotOk { get; set; }
    [ObservableProperty] public partial string QuietFrom { get; set; } = "21";
    [ObservableProperty] public partial string QuietTo { get; set; } = "9";
    [ObservableProperty] public partial bool QrOnOrder { get; set; }
    [ObservableProperty] public partial bool QrOnTireAct { get; set; }
    [ObservableProperty] public partial string? Status { get; set; }
    [ObservableProperty] public partial List<MessageJournalRow> Journal { get; set; } = [];

    public string Placeholders => "Подставляется само: " + string.Join(" ", ClientMessageService.Placeholders);

    /// <summary>
    /// Snapshot of the last load. Save copies its ReminderHour and TireDaysBefore, which this
    /// screen does not edit, so those values survive a save.
    /// </summary>
    private MessageSettings _loaded = MessageSettings.Default;

    public async Task LoadAsync()
    {
        MessageSettings settings = _loaded = await _messages.GetSettingsAsync();
        // Rows are cleared and recreated, so unsaved edits are discarded on every load.
        Kinds.Clear();
        foreach (ClientMessageKind kind in MessageSettings.Settable)
            Kinds.Add(new MessageKindRow(kind, settings.Of(kind), DateTime.Today));
        QuietFrom = settings.QuietFrom.ToString();
        QuietTo = settings.QuietTo.ToString();
        QrOnOrder = settings.QrOnOrder;
        QrOnTireAct = settings.QrOnTireAct;
        await ShowBotAsync();
        // Journal gets a new list instead of being mutated, so its setter raises the change
        // notification.
        List<ClientMessageRow> journal = await _messages.JournalAsync(limit: 100);
        Journal = [.. journal.Select(static r => new MessageJournalRow(r))];
    }

    private async Task ShowBotAsync()
    {
        MessengerBot bot = await _messages.BotAsync();
        // BotOk needs all three conditions: a stored token, no problem reported by the host, and a
        // bot username.
        BotOk = bot.TokenTail is not null && _host.Problem is null && bot.Username is not null;
        BotText = bot.TokenTail is not null
            ? _host.Problem is null
                ? "✓ Бот «" + bot.Name + "» на связи · ссылка для клиентов: " + bot.Link?.Replace("https://", "")
                : "Ключ введён (…" + bot.TokenTail + "), но: " + _host.Problem
            : "Ключ бота на этом компьютере не введён. Сообщения отправляет компьютер, где введён ключ (ПК приёмки), пока программа открыта.";
    }

    [RelayCommand]
    private async Task SaveToken()
    {
        try
        {
            MaxBotInfo bot = await _messages.SetTokenAsync(TokenInput, _factory);
            // The input is cleared only after the service accepts the token. On a ServiceException
            // it stays in the field for correction.
            TokenInput = null;
            // The host is started only after the token has been stored successfully.
            _host.Start();
            Status = "Ключ сохранён на этом компьютере. Бот «" + bot.Name + "» на связи.";
            await ShowBotAsync();
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task Check()
    {
        try
        {
            MaxBotInfo bot = await _messages.CheckAsync(_factory);
            // A bot without a public name has a null Link, so the message asks for one instead of
            // showing an address.
            Status = "Связь есть: бот «" + bot.Name + "»" + (bot.Link is null ? " — у него нет публичного имени, задайте его в «MAX для партнёров»." : ", " + bot.Link.Replace("https://", "") + ".");
            await ShowBotAsync();
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        try
        {
            // One entry per row, keyed by its kind. The rows come from MessageSettings.Settable in
            // LoadAsync.
            Dictionary<ClientMessageKind, MessageKindSettings> kinds = Kinds.ToDictionary(static k => k.Kind, static k => k.ToSettings());
            // Both hour fields are parsed before the save call. A bad value throws a
            // ServiceException naming the field, and nothing is saved.
            await _messages.SaveSettingsAsync(new MessageSettings(kinds, _loaded.ReminderHour, _loaded.TireDaysBefore, Hour(QuietFrom, "Ночь с"), Hour(QuietTo, "Ночь до"), QrOnOrder, QrOnTireAct));
            // Reloading replaces the typed text with the values as stored.
            await LoadAsync();
            Status = "Настройки сообщений сохранены.";
        }
        catch (ServiceException ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task RefreshJournal()
    {
        List<ClientMessageRow> rows = await _messages.JournalAsync(limit: 100);
        Journal = [.. rows.Select(static r => new MessageJournalRow(r))];
    }

    private static int Hour(string? text, string field)
    {
        // Only the part before the first colon counts: "21:30" gives 21 and "9" gives 9. Null text
        // fails inside Int, and no range check is made here.
        return Int(text?.Split(':')[0], field);
    }

    private static int Int(string? text, string field)
    {
        // Surrounding spaces are trimmed, so " 9 " parses. Null or non-numeric text throws a
        // ServiceException whose message starts with the field label.
        return int.TryParse(text?.Trim(), out int n) ? n : throw new ServiceException(field + " — целое число.");
    }
}
