/*
 * Describes one device by its number, name, terminal flag and active flag.
 */
namespace VelvoRix.Services.Kkt;

public sealed record KkmDevice(int Number, string Name, bool IsTerminal, bool Active);
