/*
 * Backs the messenger block on a client card. The For factory creates the view model only for a
 * real client, while an App instance is running and the "messages" licence feature works. It seeds
 * the subscription flag from the client's stored messenger user id. Commands write a message,
 * unsubscribe, or show a subscription QR, either in a desktop dialog or on the paired intake phone
 * through MaxQrOnPhone. Each outcome ends up as text in Status.
 */
using System;
using System.Threading.Tasks;
using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace VelvoRix.App.ViewModels;

/// <summary>QR подписки МАКС на телефоне приёмки</summary>
public static class MaxQrOnPhone
{
    /// <summary>
    /// Returns a success flag together with the text to show. The subscribe link serves only as a
    /// check here: when it is null, the method stops before contacting the phone and returns setup
    /// instructions.
    /// </summary>
    public static async Task<(bool Ok, string? Message)> ShowAsync(Client client)
    {
        if (await App.Services.GetRequiredService<ClientMessageService>().SubscribeLinkAsync(client.Id) is null)
            return (false, "QR не из чего сделать: бот МАКС не подключён. Настройки → «Дополнения» → «Сообщения клиентам» → вставьте ключ бота (business.max.ru → бот → настройки), «Сохранить ключ» и «Проверить связь».");
        VelvoRix.PhoneLink.DialResult result = await App.Services.GetRequiredService<VelvoRix.PhoneLink.PhoneLinkServer>().ShowQrAsync(client.Id, client.Name);
        // Each known phone outcome maps to its own message. Shown prefers the note sent by the
        // phone, and any other outcome falls back to the reported error or a generic text.
        return result.Outcome switch
        {
            VelvoRix.PhoneLink.DialOutcome.Shown => (true, result.Note ?? "QR открыт на телефоне приёмки во весь экран — клиент наводит камеру и нажимает «Начать»."),
            VelvoRix.PhoneLink.DialOutcome.NoPhone => (false, "Телефон приёмки не привязан: Настройки → «Телефон приёмки»."),
            VelvoRix.PhoneLink.DialOutcome.NotConnected => (false, "Телефон приёмки не на связи — проверьте, что он включён и в той же сети Wi-Fi. Или «Показать QR» на экране ПК."),
            VelvoRix.PhoneLink.DialOutcome.NoAnswer => (false, "Телефон не ответил — откройте на нём АвтоПост. Или «Показать QR» на экране ПК."),
            _ => (false, result.Error ?? "Телефон не смог показать QR."),
        };
    }

    /// <summary>
    /// The App.Current check keeps this false without touching the service container when no App
    /// instance is running.
    /// </summary>
    public static bool HasPhone => App.Current is App && App.Services.GetRequiredService<VelvoRix.PhoneLink.PhoneLinkServer>().Status.Paired;
}

/// <summary>МАКС-мессенджер клиента на карточке: статус подписки, написать и QR-подписка.</summary>
public partial class ClientMessengerViewModel(ClientMessageService messages, Client client) : ObservableObject
{
    public static ClientMessengerViewModel? For(Client? client)
    {
        // Returns null rather than a disabled model when the client is missing, no App instance
        // runs, or the licence gate refuses "messages", so callers must handle null.
        return client is not null && App.Current is App
            ? App.Services.GetRequiredService<VelvoRix.Services.Licensing.LicenseGate>().Works("messages")
                ? new ClientMessengerViewModel(App.Services.GetRequiredService<ClientMessageService>(), client) { Subscribed = client.MaxUserId is not null }
                : null
            : null;
    }

    /// <summary>
    /// A change here raises notifications for StatusText, IsOff and CanShowOnPhone, because all
    /// three derive from this flag.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(StatusText), nameof(IsOff), nameof(CanShowOnPhone))] public partial bool Subscribed { get; set; }

    public bool IsOff => !Subscribed;

    /// <summary>QR на телефоне нужен только тем, кого ещё никто не подписал</summary>
    public bool CanShowOnPhone => IsOff && MaxQrOnPhone.HasPhone;
    [ObservableProperty] public partial string? Status { get; set; }

    /// <summary>
    /// The date is read from the client entity, not tracked here, and is formatted as
    /// day.month.year.
    /// </summary>
    public string StatusText => Subscribed
        ? $"✓ МАКС: подписан {client.MaxSubscribedAt:dd.MM.yyyy}"
        : "МАКС: не подписан — дайте клиенту навести камеру на QR.";

    [RelayCommand]
    private async Task Write()
    {
        // The dialog returns true only when it is confirmed. The method has no awaited work, and
        // the final await merely completes the task.
        if (Views.EditDialog.Open(new MessageWriteViewModel(messages, client)))
            Status = "Сообщение отправляется — его видно в журнале сообщений.";
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task Unsubscribe()
    {
        if (!Dialogs.Confirm("Отписать " + client.Name + " от сообщений в МАКС? Подписаться снова он сможет по QR."))
            return;
        // The flag is cleared only after the service call returns, so a failing unsubscribe leaves
        // the card showing the client as subscribed.
        await messages.UnsubscribeAsync(client.Id);
        Subscribed = false;
    }

    [RelayCommand]
    private async Task ShowOnPhone()
    {
        (_, string? message) = await MaxQrOnPhone.ShowAsync(client);
        Status = message;
    }

    [RelayCommand]
    private async Task ShowQr()
    {
        // Same check as the phone path: a null link leaves nothing to encode, so only the status
        // is updated.
        string? link = await messages.SubscribeLinkAsync(client.Id);
        if (link is null)
        {
            Status = "Бот ещё не проверен: Настройки → «Дополнения» → «Сообщения клиентам» → «Проверить связь».";
            return;
        }
        Views.EditDialog.Open(new QrViewModel(
            "Подписка " + client.Name + " на сообщения в МАКС", link,
            "Клиент наводит камеру телефона на код и нажимает «Начать» — он подписан, бот поздоровается."));
    }
}
