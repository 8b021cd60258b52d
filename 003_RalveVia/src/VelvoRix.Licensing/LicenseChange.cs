namespace VelvoRix.Licensing;

/// <summary>
/// Строка сравнения ключей: что было и что стало.
/// </summary>
/// <param name="What">Поле: «Срок», «Дополнения»…</param>
/// <param name="Before">Прежнее значение; без прежнего ключа - «—».</param>
/// <param name="After">Новое значение.</param>
/// <param name="Changed">Значение поменялось.</param>
/// <param name="IsLoss">С новым ключом стало меньше, чем было.</param>
public sealed record LicenseChange(string What, string Before, string? After, bool Changed, bool IsLoss);
