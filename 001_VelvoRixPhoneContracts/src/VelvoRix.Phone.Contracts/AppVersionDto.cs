namespace VelvoRix.Phone.Contracts;

/// <summary>Версия приложения для обновления: android берёт <see cref="Code"/>
/// (versionCode) и <see cref="Name"/> (versionName, напр. «1.74»).</summary>
public sealed record AppVersionDto(int Code, string Name);
