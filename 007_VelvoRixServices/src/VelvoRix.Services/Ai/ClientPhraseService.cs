using VelvoRix.Data;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Ai;

/// <summary>Правка одной фразы клиента: слова, что они значат и включена ли фраза.</summary>
public sealed record ClientPhraseEdit(int Id, string Words, string Meaning, bool IsActive);
