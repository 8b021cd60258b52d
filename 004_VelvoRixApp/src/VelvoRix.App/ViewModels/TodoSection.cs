using System.Collections.Generic;
using System.Windows.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Одна секция Клуба — где накопилась работа. Голова — число; под ней,
/// когда секция открыта, строки. У секции может быть своя деталь: подпись,
/// тумблер (зажечь своё), подножие и действие (написать своё, позвать
/// своё). Всё — по её характеру, не у всех одно и то же.
/// </summary>
public sealed record TodoSection(
    string Title,
    int Count,
    IReadOnlyList<TodoItem> Items,
    string? Note = null,
    string? Toggle = null,
    ICommand? ToggleCommand = null,
    string? Foot = null,
    string? Action = null,
    ICommand? Do = null,
    string? ActionHint = null);
