namespace VelvoRix.Services.Import;

/// <summary>
/// Автомобиль из импорта: ID в источнике, марка, модель, год, госномер, VIN, цвет и комментарий.
/// </summary>
public sealed record AdCar(string Id, string Make, string Model, int? Year, string? Plate,
    string? Vin, string? Color, string? Comment)
{
    /// <summary>Заголовок: марка, модель и номер, а без номера — VIN; пустые части пропускаются.</summary>
    public string Title => string.Join(" ", new[] { Make, Model, Plate ?? Vin }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
