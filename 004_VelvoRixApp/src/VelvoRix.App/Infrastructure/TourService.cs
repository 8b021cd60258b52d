/*
 * One tour step: a title, text and an optional lazily found target element.
 */
using System.Windows;

namespace VelvoRix.App.Infrastructure;

public sealed record TourStep(string Title, string Text, Func<FrameworkElement?>? Target = null);
