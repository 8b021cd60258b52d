/*
 * A record that carries only a client Id, compared by value.
 */
namespace VelvoRix.App.ViewModels;

public sealed record ClientRef(int Id);
