/*
 * Immutable record holding an integer Id, a float Score and a Remembered flag, compared by value.
 */
namespace VelvoRix.Services.Ai;

public sealed record SmartHit(int Id, float Score, bool Remembered);
