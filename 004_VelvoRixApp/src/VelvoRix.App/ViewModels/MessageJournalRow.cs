using System;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Messages;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка журнала сообщений клиентам.</summary>
public sealed class MessageJournalRow(ClientMessageRow row)
{
    /// <summary>
    /// Sent rows show their send time and unsent rows their creation time. The format has no year.
    /// </summary>
    public ClientMessage Message => row.Message;

    public string When => (Message.SentAt ?? Message.CreatedAt).ToString("dd.MM HH:mm");

    /// <summary>
    /// Blank client names show a dash.
    /// </summary>
    public string Client => row.Client ?? "—";

    /// <summary>Что уходило: у исходящего — название вида, у входящего — его текст.</summary>
    public string What => Message.IsIncoming || Message.Kind == ClientMessageKind.Incoming
        ? Message.Text
        : ClientMessageService.CaptionOf(Message.Kind);

    /// <summary>Как кончилось: состояние и, если не отправлено, ошибка.</summary>
    public string State => AuditFormatterCaption(Message.State)
                           + (Message.Error is { } error && Message.State != ClientMessageState.Sent ? ": " + error : "");

    /// <summary>
    /// Raw state for bindings. State keeps the error only while the message is not Sent.
    /// </summary>
    public ClientMessageState StateValue => Message.State;

    private static string AuditFormatterCaption(ClientMessageState state)
        => VelvoRix.Data.AuditFormatter.EnumCaption(state);
}
