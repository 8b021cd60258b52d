using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Ai;

/// <summary>Наряд со слов мастера — то, что разложится по форме, когда он его проверит.</summary>
/// <param name="CarText">Машина, как сказана, когда у клиента такой нет.</param>
public sealed record VoiceOrder(string Heard, int? ClientId, string? ClientName, string? Phone, int? CarId,
    string? CarText, int? Mileage, string? Complaint, IReadOnlyList<VoiceOrderWork> Works, bool ByModel);

/// <summary>Работа, как сказана, и работа прайса, если нашлась; <paramref name="Name"/> — что встанет в наряд.</summary>
public sealed record VoiceOrderWork(string Said, Work? Work, string Name);
