namespace VelvoRix.Services.Ai;

/// <summary>Что сделать по одному делу из заметок смены.</summary>
public enum NoteAction
{
    /// <summary>Отдать машину клиенту.</summary>
    Issue,

    /// <summary>Машина ждёт запчасти.</summary>
    WaitParts,

    /// <summary>Перезвонить клиенту.</summary>
    Call,

    Other,
}
