using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace VelvoRix.Services.Import;

/// <summary>Загрузка клиентов и автомобилей из файла программы «Дилер сети АВТОДИЛЕР».</summary>
public sealed class AutoDealerImportService
{
    /// <summary>Признак записей этой загрузки: <see cref="Client.ExternalId"/> = «AD:» + Id из файла.</summary>
    public const string IdPrefix = "AD:";

    /// <summary>Сообщить прогрессу и сохранить не реже, чем каждые столько клиентов.</summary>
    private const int Chunk = 500;

    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly CarCatalogService _catalog;
    private readonly BackupService _backups;
    private readonly AppPaths _paths;
    private readonly IClock _clock;
    private readonly UserSession _session;

    public AutoDealerImportService(IDbContextFactory<AppDbContext> dbFactory,
                                   CarCatalogService catalog,
                                   BackupService backups,
                                   AppPaths paths,
                                   IClock clock,
                                   UserSession session)
    {
        _dbFactory = dbFactory;
        _catalog = catalog;
        _backups = backups;
        _paths = paths;
        _clock = clock;
        _session = session;
    }

    /// <summary>Файл читается вне потока формы.</summary>
    public async Task<AutoDealerImportResult> ImportAsync(string path, IProgress<string>? progress = null)
    {
        _session.Demand("загружать клиентов из файла");

        progress?.Report("Читаю файл…");
        AdClientsFile file = await Task.Run(() => AutoDealerClientReader.Read(path, _clock.Now.Year));
        if (file.Clients.Count == 0)
            throw new ServiceException($"В файле «{Path.GetFileName(path)}» нет ни одного клиента — только заголовки колонок.");

        // Перед записью — копия той базы, которая сейчас в Программе: если что не так, её можно вернуть.
        BackupResult? backup = null;
        if (_backups.CanCopy)
        {
            progress?.Report("Копия базы перед загрузкой…");
            backup = await _backups.CreateAsync(BackupKind.BeforeImport);
        }

        // Марки и модели — через справочник, он заодно кладёт новые в каталог. Название из файла сверяется
        // со всеми написаниями марок каталога.
        progress?.Report("Марки и модели — в справочник…");
        Dictionary<string, string> catalogRusByAlias = [];
        foreach (var (_, latin, rus) in (await _catalog.ListMakesAsync())
                                          .SelectMany(m => Aliases(m.Name)).OrderBy(a => a.Priority))
        {
            catalogRusByAlias.TryAdd(latin, rus);
        }

        var knownPairs = new Dictionary<(string Make, string Model), (string Make, string? Model)>();
        foreach (AdCar car in file.Clients.SelectMany(c => c.Cars))
        {
            var key = CatalogKey(car);
            if (knownPairs.ContainsKey(key))
                continue;

            // «PORSCHE SPORTSCARS (НЕМЕЦ.)» — название из файла своё, в скобках, а в реестре написано «Porsche».
            (CarMake make, CarModel? model) = await _catalog.EnsureAsync(
                catalogRusByAlias.GetValueOrDefault(SearchNormalizer.Key(car.Make)) ?? car.Make, car.Model);
            knownPairs[key] = (make.Name, model?.Name);
        }

        // Один контекст на всю загрузку — загружать по одному клиенту «по новому» на каждого обошлось бы долго.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = await db.Clients.IgnoreQueryFilters().AsNoTracking()
                         .Select(c => new { c.Id, c.ExternalId, c.Name, c.Phone, c.Phone2, c.Type, c.IsDeleted })
                         .ToListAsync();
        Dictionary<string, (int Id, ClientType Type, bool Deleted)> clientByAdId = existing
            .Where(c => c.ExternalId != null)
            .GroupBy(c => c.ExternalId!)
            .ToDictionary(g => g.Key, g => (g.First().Id, g.First().Type, g.First().IsDeleted));
        // Клиенты, вписанные или завезённые вручную: по имени + телефону — чтобы не завести второго «на тот же номер».
        Dictionary<(string Name, string Phone), int> clientsByNameAndPhone = existing
            .Where(c => c.ExternalId == null && !c.IsDeleted)
            .SelectMany(c => new[] { c.Phone, c.Phone2 }.Where(p => p != null)
                                                          .Select(p => (Key: (SearchNormalizer.Key(c.Name), SearchNormalizer.QueryKey(p!)), c.Id)))
            .GroupBy(c => c.Key)
            .ToDictionary(g => g.Key, g => g.First().Id);
        // Карточки, к которым уже пристроен клиент из файла, второй раз не сопоставляются.
        var matchedByHand = new HashSet<int>();

        HashSet<string> importedCars = [.. await db.Cars.IgnoreQueryFilters()
            .Where(c => c.ExternalId != null).Select(c => c.ExternalId!).ToListAsync()];

        // Любая из машин, занесённых ранее, — по VIN, а без него ещё и по госномеру.
        var existingCars = await db.Cars.AsNoTracking()
            .Select(c => new { c.ExternalId, c.VinKey, c.PlateKey, c.Make, c.Model, c.PlateNumber,
                               Owner = c.Ownerships.Where(o => o.To == null).Select(o => new { o.ClientId, o.Client.Name }).FirstOrDefault() })
            .ToListAsync();
        var seenByVin = new Dictionary<string, Seen>();
        var seenByPlate = new Dictionary<string, Seen>();
        foreach (var c in existingCars)
        {
            var id = new Seen(c.Owner?.ClientId, c.Owner?.Name ?? "без владельца",
                              string.Join(" ", new[] { c.Make, c.Model, c.PlateNumber }.Where(s => !string.IsNullOrWhiteSpace(s))), c.VinKey);
            if (c.VinKey != null) seenByVin.TryAdd(c.VinKey, id);
            if (c.PlateKey != null) seenByPlate.TryAdd(c.PlateKey, id);
        }

        DateTime today = _clock.Now.Date;
        var notes = new List<string>();
        int created = 0, createdCompanies = 0, createdCars = 0, corrected = 0;
        int knownClients = 0, knownCars = 0, skippedCars = 0;

        await using var tx = await db.BeginWorkAsync();

        for (int k = 0; k < file.Clients.Count; k++)
        {
            AdClient source = file.Clients[k];
            string where = $"Строка {source.Row}, «{source.Name}»";
            notes.AddRange(source.Notes.Select(n => where + ": " + n));

            string? externalId = source.Id == null ? null : IdPrefix + source.Id;

            // Владелец: Id клиента, уже занесённого в базу, или сам объект только что добавленного клиента.
            object owner;
            if (externalId != null && clientByAdId.TryGetValue(externalId, out var known))
            {
                knownClients++;
                if (known.Deleted)
                {
                    notes.Add($"{where}: удалён в программе (в корзине) — не загружен снова");
                    continue;
                }

                owner = known.Id;
                if (known.Type != source.Type)
                {
                    // Тип клиента в файле другой — карточку выравниваем по файлу.
                    VelvoRix.Data.Entities.Client? current = await db.Clients.FindAsync(known.Id);
                    if (current is not null)
                    {
                        notes.Add($"{where}: тип исправлен по файлу — «{source.Type.EnumCaption()}» (было «{current.Name}»)");
                        current.Type = source.Type;
                        current.Name = source.Name; current.Inn = source.Inn; current.Kpp = source.Kpp;
                        current.Address = source.Address; current.Comment = source.Comment;
                        current.SearchText = ClientService.SearchTextOf(current);
                        corrected++;
                    }
                }
            }
            else
            {
                // В файле у одного клиента может быть несколько телефонов; при сверке берём любой.
                int sameClient = new[] { source.Phone, source.Phone2 }.OfType<string>()
                    .Select(p => clientsByNameAndPhone.GetValueOrDefault((SearchNormalizer.Key(source.Name), SearchNormalizer.QueryKey(p))))
                    .FirstOrDefault(id => id != 0 && !matchedByHand.Contains(id));

                if (sameClient != 0)
                {
                    // Уже есть в базе (вписан на бумажке, пришёл с первого обмена) — не завожу вторую карточку,
                    // а пристраиваю к ней машины из файла.
                    owner = sameClient;
                    knownClients++;
                    matchedByHand.Add(sameClient);
                    if (externalId != null)
                    {
                        var person = await db.Clients.FindAsync(sameClient);
                        if (person is not null)
                        {
                            person.ExternalId = externalId;
                            clientByAdId[externalId] = (sameClient, person.Type, false);
                        }
                    }
                }
                else
                {
                    var client = new VelvoRix.Data.Entities.Client
                    {
                        Type = source.Type, Name = source.Name,
                        Phone = PhoneFormatter.Format(source.Phone), Phone2 = PhoneFormatter.Format(source.Phone2),
                        Email = source.Email, Inn = source.Inn, Kpp = source.Kpp, Address = source.Address,
                        Comment = source.Comment, ExternalId = externalId,
                    };
                    client.SearchText = ClientService.SearchTextOf(client);
                    db.Clients.Add(client);
                    owner = client;
                    created++;
                    if (source.Type == ClientType.Company) createdCompanies++;
                }
            }

            // Машины клиента, уже занесённого раньше, — как есть. Машина, записанная у другого клиента, —
            // пропускаем и об этом говорим: молча переписать владельца значило бы перетянуть её у того, кому она на самом деле.
            foreach (AdCar car in source.Cars)
            {
                string? carExternalId = car.Id == null ? null : IdPrefix + car.Id;
                if (carExternalId != null && importedCars.Contains(carExternalId))
                {
                    knownCars++;
                    continue;
                }

                string vinKey = SearchNormalizer.Key(car.Vin), plateKey = SearchNormalizer.Key(car.Plate);
                Seen? holder = vinKey.Length > 0 ? seenByVin.GetValueOrDefault(vinKey) : null;
                holder ??= plateKey.Length > 0 && seenByPlate.GetValueOrDefault(plateKey) is { } byPlate
                           && (byPlate.VinKey == null || vinKey.Length == 0) ? byPlate : null;

                if (holder is not null)
                {
                    // VIN — основное; если он совпал, это та же машина, что уже занесена (в том числе из этого же файла —
                    // такое бывает, когда у двух клиентов в файле оказалась одна и та же запись). Если с одним VIN встречаются
                    // несколько владельцев, базу машины тасовать уже нельзя — только заметка.
                    if (Equals(holder.Owner, owner))
                        knownCars++;
                    else
                    {
                        notes.Add($"{where}: автомобиль {car.Title} уже есть у клиента «{holder.OwnerName}» — не добавлен " +
                                  $"(сменить владельца можно в карточке автомобиля)");
                        skippedCars++;
                    }
                    continue;
                }

                // Госномер тоже может быть записан у другой машины. У новой машины номер снимаем: занести два автомобиля
                // на одном номере нельзя. В комментарий пишем, чтобы было понятно, что номер был и у кого.
                string? plate = car.Plate;
                string? comment = car.Comment;
                if (plateKey.Length > 0 && seenByPlate.TryGetValue(plateKey, out Seen? plateHolder))
                {
                    notes.Add($"{where}: госномер {car.Plate} уже у автомобиля {plateHolder.Title} клиента «{plateHolder.OwnerName}» — у {car.Make} {car.Model} " +
                              "записан в комментарий");
                    comment = string.Join("\n", new[] { comment, "Госномер в прежней программе: " + car.Plate }.OfType<string>());
                    plate = null;
                }

                (string makeRus, string? modelRus) = knownPairs[CatalogKey(car)];
                var entity = new Car();
                CarService.Apply(entity, new CarData(0, makeRus, modelRus, car.Year, plate, car.Vin, car.Color, null, comment));
                entity.ExternalId = carExternalId;
                db.Cars.Add(entity);
                db.CarOwnerships.Add(owner is VelvoRix.Data.Entities.Client newClient
                    ? new CarOwnership { Car = entity, Client = newClient, From = today }
                    : new CarOwnership { Car = entity, ClientId = (int)owner, From = today });
                createdCars++;

                var key = new Seen(owner, source.Name, entity.Title, entity.VinKey);
                if (entity.VinKey != null) seenByVin.TryAdd(entity.VinKey, key);
                if (entity.PlateKey != null) seenByPlate.TryAdd(entity.PlateKey, key);
                if (carExternalId != null) importedCars.Add(carExternalId);
            }

            if ((k + 1) % Chunk == 0)
            {
                progress?.Report($"Клиенты: {k + 1} из {file.Clients.Count}…");
                await db.SaveChangesAsync();
            }
        }

        progress?.Report("Сохраняю…");
        await db.SaveChangesAsync();
        await tx.CommitAsync();

        int nameless = file.Clients.Count(c => c.StubName);
        var result = new AutoDealerImportResult(created, createdCompanies, createdCars, knownClients, knownCars, nameless, file.SkippedRows,
                                                skippedCars, notes, "", backup?.LocalPath, corrected);
        return result with { ReportPath = SaveReport(path, result) };
    }

    private static (string Make, string? Model) CatalogKey(AdCar car) => (car.Make.ToUpperInvariant(), car.Model?.ToUpperInvariant() ?? "");

    /// <summary>Написания марки, под которыми ищут по <paramref name="name"/>: всё название целиком, часть до скобок и часть
    /// в скобках («органика(электромобиль)»), а также всё это в транслите.
    /// Каждая запись ведёт к названию марки из каталога.</summary>
    private static IEnumerable<(int Priority, string Key, string Proper)> Aliases(string name)
    {
        yield return (0, SearchNormalizer.Key(name), name);

        int open = name.IndexOf('(');
        string[] parts = open > 0 && name.EndsWith(')')
            ? [name[..open], name[(open + 1)..^1]]
            : [];
        foreach (string part in parts)
            yield return (1, SearchNormalizer.Key(part), name);

        foreach (string form in parts.Prepend(name))
            yield return (2, SearchNormalizer.Key(SearchNormalizer.Transliterate(form)), name);
    }

    private sealed record Seen(object? Owner, string OwnerName, string Title, string? VinKey);

    private string SaveReport(string source, AutoDealerImportResult result)
    {
        var dir = Path.Combine(_paths.LogsDir, "import");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{_clock.Now:yyyy-MM-dd_HH-mm-ss}_avtodiler-klienty.txt");

        var text = new System.Text.StringBuilder()
            .AppendLine("АвтоПост — загрузка клиентов из файла")
            .AppendLine($"Файл: {source}")
            .AppendLine($"Когда: {_clock.Now:dd.MM.yyyy HH:mm}, мастер: {_session.EmployeeName}")
            .Append(result.BackupPath is null ? "" : "Копия базы перед загрузкой: " + result.BackupPath + Environment.NewLine)
            .AppendLine().AppendLine(Summary(result)).AppendLine();
        if (result.Problems.Count > 0)
        {
            text.AppendLine($"Замечания ({result.Problems.Count}):");
            foreach (string line in result.Problems)
                text.AppendLine(line);
        }
        File.WriteAllText(path, text.ToString(), System.Text.Encoding.UTF8);
        return path;
    }

    public static string Summary(AutoDealerImportResult result)
    {
        var lines = new List<string>
        {
            $"Загружено: клиентов {result.Clients}" +
                (result.Companies > 0 ? $" (из них организаций {result.Companies})" : "") +
                $", автомобилей {result.Cars}.",
        };
        if (result.KnownClients > 0 || result.KnownCars > 0)
            lines.Add($"Уже были в программе — не добавлены ещё раз: клиентов {result.KnownClients}, автомобилей {result.KnownCars}.");
        if (result.Corrected > 0)
            lines.Add($"Исправлен тип клиента (частное лицо / организация) по файлу: {result.Corrected}.");
        if (result.StubNames > 0)
            lines.Add($"С «0» вместо фамилии: {result.StubNames} — загружены по имени, сам «0» в карточку не записан.");
        if (result.SkippedCars > 0)
            lines.Add($"Автомобилей у других клиентов (не добавлены): {result.SkippedCars}.");
        if (result.SkippedRows > 0)
            lines.Add($"Пропущено пустых строк (кроме «0» — ни имени, ни телефона, ни автомобиля): {result.SkippedRows}.");
        return string.Join("\n", lines);
    }
}
