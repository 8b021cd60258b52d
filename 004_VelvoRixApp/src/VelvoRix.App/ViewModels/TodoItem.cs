using System.Windows.Input;
using VelvoRix.App.Infrastructure;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка приборной панели и плашки «Требует внимания» на приёме: значок в кружке, краткий текст и кнопка-действие.</summary>
public sealed record TodoItem(
    string Glyph, string Tone, string Title, string Detail,
    string Action, ICommand Do, object Parameter = null,
    ICommand Dismiss = null, string DismissHint = null,
    BriefNoteRow Note = null)
{
    /// <summary>Можно ли закрыть строку.</summary>
    public bool HasDismiss => Dismiss is not null;
}
