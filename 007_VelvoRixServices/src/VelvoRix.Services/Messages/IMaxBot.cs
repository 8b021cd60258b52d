using System;
using System.Collections.Generic;

namespace VelvoRix.Services.Messages;

/// <summary>
/// Результат <c>getMe</c> — токен действительный и привязан к боту. Упрощённый аналог
/// TdLib'овского <c>TgUserInfo</c>: MAX-бот не имеет «телефона» и «номера».
/// </summary>
public sealed record MaxBotInfo(long UserId, string Name, string? Username)
{
    /// <summary>Ссылка <c>https://max.ru/&lt;username&gt;</c>; null — если username не задан.</summary>
    public string? Link => string.IsNullOrWhiteSpace(Username) ? null : $"https://max.ru/{Username}";
}

/// <summary>Событие ленты <c>/updates</c>. Поля, не пришедшие в этом типе события, = null.</summary>
public sealed record MaxUpdate(
    MaxUpdateKind Kind,
    long UserId,
    string Name,
    string? Text = null,
    string? Payload = null,
    string? CallbackId = null,
    string? Phone = null);

/// <summary>
/// Пакет событий из одного опроса <c>/updates</c> + маркер для следующего.
/// <paramref name="Marker"/> — то, что клиент должен положить в следующий запрос.
/// </summary>
public sealed record MaxUpdates(IReadOnlyList<MaxUpdate> Updates, long? Marker);

/// <summary>
/// Кнопка под сообщением.
/// <paramref name="RequestContact"/> — кнопка запроса телефона (<c>request_contact</c>).
/// </summary>
public sealed record MaxButton(string Text, string? Payload, bool RequestContact = false);

/// <summary>
/// Ошибка MAX API. <paramref name="Blocked"/> — пользователь заблокировал бота / диалог
/// недоступен.
/// </summary>
public sealed class MaxException(string message, bool blocked = false, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// Captured once from the constructor argument and read-only afterwards, so it cannot change
    /// while the exception propagates. It is false unless the thrower passes blocked: true, so an
    /// exception raised with only a message always reads as not blocked.
    /// </summary>
    public bool Blocked { get; } = blocked;
}
