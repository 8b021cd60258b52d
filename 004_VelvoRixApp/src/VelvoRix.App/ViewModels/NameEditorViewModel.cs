using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

/// <summary>
/// Generic name-entry editor: one input row, plus optional flag and choice rows,
/// saved through the injected delegate.
/// </summary>
public partial class NameEditorViewModel : EditorViewModel
{
    private readonly Func<NameEditorViewModel, Task> _save;

    /// <summary>Values offered in the choice row.</summary>
    public IReadOnlyList<string> Choices { get; init; } = Array.Empty<string>();

    public NameEditorViewModel(string title, string nameCaption,
        string name, Func<NameEditorViewModel, Task> save)
    {
        Title = title;
        NameCaption = nameCaption;
        // A null name becomes an empty string, so the bound field never starts as null.
        Name = name ?? "";
        // The delegate receives the whole editor, so it can read Name, Flag and Choice together.
        _save = save;
    }

    public override string Title { get; }

    /// <summary>Label left of the Name field.</summary>
    public string NameCaption { get; }

    /// <summary>Optional submit-button text; falls back to the base caption.</summary>
    public string? SubmitText { get; init; }

    /// <summary>
    /// A null SubmitText keeps the base caption.
    /// </summary>
    public override string SubmitCaption => SubmitText ?? base.SubmitCaption;

    [ObservableProperty] private string name = "";

    /// <summary>The flag checkbox caption; <c>null</c> hides the flag. The caption comes
    /// in, so one ViewModel serves each kind of flag.</summary>
    public string? FlagCaption { get; init; }

    /// <summary>
    /// FlagCaption is init-only, so this is fixed once the object is built and needs no change
    /// notice; the same holds for HasChoice.
    /// </summary>
    public bool HasFlag => FlagCaption != null;

    [ObservableProperty] private bool flag;

    /// <summary>The choice caption; <c>null</c> hides the choice row.</summary>
    public string? ChoiceCaption { get; init; }

    public bool HasChoice => ChoiceCaption != null;

    /// <summary>The chosen value — one of Choices.</summary>
    [ObservableProperty] private string? choice;

    /// <summary>OK: hands the editor to the save delegate.</summary>
    protected override Task SaveAsync() => _save(this);
}
