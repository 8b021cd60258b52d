namespace VelvoRix.App.Infrastructure;

/// <summary>Откуда берутся обновления: сайт обновлений или папка (флешка, сетевая папка).</summary>
public enum UpdateSourceKind { Web, Folder }

/// <summary>Канал обновлений: основной или проверочный.</summary>
public enum UpdateChannel { Main, Test }
