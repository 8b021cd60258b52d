using System;

namespace VelvoRix.Phone.Contracts;

// Слоты записи, вытащенные из одной фразы (всё nullable — что не распозналось, приходит null).
// Heard — услышанный текст.
public sealed record VoiceBookingDto(
    string? Heard,
    DateTime? Day,
    TimeSpan? Time,
    int? ClientId,
    string? ClientName,
    string? Phone,
    int? CarId,
    string? CarText,
    string? Reason);

// Голосовой запрос на создание заказа: Text — текст запроса, ClientId — id клиента.
public sealed record VoiceOrderRequestDto(
    string Text,
    int? ClientId);

// Голосовое «занять пост» (null Work — не распознано): Said — услышанное, Name — услышанное имя поста, Work — найденный пост.
public sealed record VoiceWorkDto(
    string Said,
    string? Name,
    WorkPickDto? Work);
