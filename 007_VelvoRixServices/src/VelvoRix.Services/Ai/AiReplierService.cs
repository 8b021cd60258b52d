/*
 * Immutable record pairing two strings, Words and Meaning, with equality compared by value.
 */
namespace VelvoRix.Services.Ai;

public sealed record ClientPhraseData(string Words, string Meaning);
