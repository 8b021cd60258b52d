namespace VelvoRix.Data.Entities;

/// <summary>Одна настройка программы: ключ и значение строкой.</summary>
public class AppSetting
{
    public string Key { get; set; } = "";
    public string? Value { get; set; }
}
