/*
 * Snapshot of the Yandex connection and last upload that StateAsync returns.
 */
namespace VelvoRix.Services.Cloud;

public sealed record YandexBackupState(
    bool Connected, DateTime? ConnectedAt, DateTime? LastAt, string LastFile, string? Error);
