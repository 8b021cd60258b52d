using VelvoRix.Data.Entities;

namespace VelvoRix.Services;

/// <summary>
/// Отказ: для действия нужен допуск <see cref="Grant"/>.
/// </summary>
public sealed class PermissionRequiredException(Grant grant, string message) : ServiceException(message)
{
    /// <summary>
    /// The grant the refused action needs, so the caller can show or request it.
    /// </summary>
    public Grant Grant { get; } = grant;
}
