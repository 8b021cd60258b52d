namespace VelvoRix.Services.Ai;

/// <summary>Учёба поиска: сколько работ выучено из скольких и идёт ли она сейчас.</summary>
public sealed record TeachState(int Done, int Total, bool Running);
