namespace VelvoRix.Services.Printing;

/// <summary>Какой акт печатать с хранения шин: никакого (одни бирки), акт приёма или акт выдачи.</summary>
public enum TireSheets { None, Act, Issue }
