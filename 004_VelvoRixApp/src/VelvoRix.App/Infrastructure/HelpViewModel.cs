/*
 * Defines help topics as records carrying an id, a title and hints.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Record equality compares Hints through the list's own Equals, not item by item.
/// </summary>
public sealed record HelpTopic(string Id, string Title, IReadOnlyList<string> Hints);
