/*
 * Holds one row of computer information: a caption with its value.
 */
namespace VelvoRix.App.ViewModels;

public sealed record PcFactRow(string Caption, string Value);
