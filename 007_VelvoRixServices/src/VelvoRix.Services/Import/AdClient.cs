using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Import;

/// <summary>
/// Клиент из выгрузки прежней программы: строка файла, Id в источнике, реквизиты и контакты, автомобили,
/// признак «вместо имени была заглушка» и замечания по строке для отчёта о загрузке.
/// </summary>
public sealed record AdClient(int Row, string? Id, ClientType Type, string Name, string? Phone, string? Phone2,
    string? Email, string? Inn, string? Kpp, string? Address, string? Comment, IReadOnlyList<AdCar> Cars,
    bool StubName, IReadOnlyList<string> Notes);

/// <summary>Прочитанная выгрузка клиентов: клиенты и число пропущенных строк (ни имени, ни контактов, ни автомобилей).</summary>
public sealed record AdClientsFile(IReadOnlyList<AdClient> Clients, int SkippedRows);
