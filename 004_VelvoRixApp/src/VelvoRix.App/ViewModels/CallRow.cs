/*
 * Records for the call table: a day header and a row that wraps a PhoneCall with display strings
 * prepared by the creator. The row derives its flags, time, short employee name and glyph from
 * those values. Its static helpers turn a call into kind text and a duration, where 125 seconds
 * gives "2:05".
 */
using System;
using VelvoRix.Data.Entities;
using VelvoRix.Services;

namespace VelvoRix.App.ViewModels;

/// <summary>Заголовок дня: дата, заголовок и примечание.</summary>
public sealed record CallDay(DateTime Date, string Title, string Note);

/// <summary>Строка таблицы «Звонки».</summary>
public sealed record CallRow(
    PhoneCall Call,
    int? ClientId,
    string Who,
    string When,
    string Kind,
    bool Missed, bool Handled,
    string Duration, string Employee)
{
    /// <summary>
    /// Only a missed call that is not yet handled can be handled.
    /// </summary>
    public bool CanHandle => Missed && !Handled;
    /// <summary>
    /// Dialing needs a non-empty number.
    /// </summary>
    public bool CanDial => Call.Number.Length > 0;
    public bool WasHandled => Missed && Handled;

    /// <summary>
    /// Initialised to null!, so creators must set Day and Subtitle through init.
    /// </summary>
    public CallDay Day { get; init; } = null!;

    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = null!;
    public string KindText { get; init; } = "";

    public string Time => Call.StartedAt.ToString("HH:mm");
    public string EmployeeShort =>
        Employee.Length == 0 ? "" : PersonNames.Short(Employee);

    /// <summary>
    /// A missed call gets its own glyph whatever its direction. Any direction other than Incoming
    /// gets the outgoing glyph.
    /// </summary>
    public string Glyph => Missed ? "\uE717"
        : Call.Direction != CallDirection.Incoming ? "\uE74A" : "\uE74B";

    /// <summary>Вид звонка словами: пропущенный, входящий или исходящий.</summary>
    public static string KindOf(PhoneCall call) =>
        call.Missed ? "Пропущенный" : call.Direction == CallDirection.Incoming ? "Входящий" : "Исходящий";

    /// <summary>Длительность разговора «м:сс»; пусто, если разговора не было.</summary>
    public static string DurationOf(PhoneCall call) =>
        call.DurationSeconds > 0 ? $"{call.DurationSeconds / 60}:{call.DurationSeconds % 60:00}" : "";
}
