/*
 * One prompt row in the AI assistant settings. It shows a prompt definition's title and hint,
 * tracks an IsChanged flag, and hands editing back to the owner through the callback passed in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using VelvoRix.Services.Ai;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка запроса во вкладке настроек ии-помощника.</summary>
public sealed partial class AiPromptRow : ObservableObject
{
    private readonly Func<AiPromptRow, Task> _edit;

    public AiPromptRow(AiPromptDef def, Func<AiPromptRow, Task> edit)
    {
        Def = def;
        _edit = edit;
    }

    public AiPromptDef Def { get; }

    public string Title => Def.Title;

    public string Hint => Def.Hint;

    [ObservableProperty]
    public partial bool IsChanged { get; set; }

    [RelayCommand]
    private Task Edit() => _edit(this);
}
