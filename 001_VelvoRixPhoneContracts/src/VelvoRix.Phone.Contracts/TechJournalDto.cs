/*
 * Immutable record pairing shift note text with an open flag.
 */
namespace VelvoRix.Phone.Contracts;

public sealed record ShiftNotesDto(string Notes, bool Open);
