namespace VelvoRix.Services.Ai;

/// <summary>Голосовая запись — то, что удалось понять из реплики и чем её можно подтвердить.</summary>
/// <param name="Heard">услышанные слова, для проверки человеком.</param>
public sealed record VoiceBooking(string Heard, DateTime? Day, TimeSpan? Time, int? ClientId,
    string? ClientName, string? Phone, int? CarId, string? CarText, string Reason, bool ByModel);
