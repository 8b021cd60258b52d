namespace VelvoRix.App.ViewModels;

/// <summary>Переход к разделу по названию: вкладка и цель на странице.</summary>
public sealed record NavigateMessage(string Title, int Tab = 0, object? Target = null);
