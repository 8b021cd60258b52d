namespace VelvoRix.Services.Fleet;

/// <summary>Документы по автопарку: на каждый наряд или одни общие за месяц.</summary>
public enum FleetDocsMode { PerOrder, Monthly }

/// <summary>Долг с нарядом перешёл лимит договора: запрет или предупреждение.</summary>
public enum FleetLimitMode { Forbid, Warn }
