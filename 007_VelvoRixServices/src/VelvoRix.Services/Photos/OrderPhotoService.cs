using System.Globalization;
using System.IO;
using System.Text.Json;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace VelvoRix.Services.Photos;

/// <summary>
/// Фотографии заказ-нарядов: приёмка мастером-приёмщиком, заказ (визит) мастером.
/// В большой базе снимок лежит прямо в таблице <see cref="OrderPhotoData"/> рядом со сведениями
/// <see cref="OrderPhoto"/>. В малой — только сведения, а сами файлы лежат в папке снимков
/// рядом с базой; у таких снимков <see cref="OrderPhoto.Pc"/> равен компьютеру, который их снял.
/// </summary>
public sealed class OrderPhotoService(IDbContextFactory<AppDbContext> dbFactory, SettingsService settings,
    LicenseGate license, UserSession session, AppPaths paths, ThisPc pc, IClock clock,
    ILogger<OrderPhotoService> logger)
{
    /// <summary>Самый большой снимок. Телефонный — полтора мегабайта, пусть будет запас, но не на раздувание базы.</summary>
    public const int MaxBytes = 12 * 1024 * 1024;

    /// <summary>Сколько снимков можно приложить к одному наряду.</summary>
    public const int MaxPerOrder = 40;

    // ---- Настройки ----

    public async Task<PhotoSettings> GetSettingsAsync()
    {
        var json = await settings.GetAsync("Photos.Settings");
        if (string.IsNullOrWhiteSpace(json)) return PhotoSettings.Default;
        try
        {
            var value = JsonSerializer.Deserialize<PhotoSettings>(json);
            return value is { KeepDays: > 0 } ? value : PhotoSettings.Default;
        }
        catch (JsonException)
        {
            await settings.KeepBrokenAsync("Photos.Settings", json);
            return PhotoSettings.Default;
        }
    }

    public async Task SaveSettingsAsync(PhotoSettings value)
    {
        session.Demand("менять настройки дополнения");
        if (!PhotoSettings.Terms.Contains(value.KeepDays))
            throw new ServiceException("Выберите срок хранения снимков: от недели до года.");
        await settings.SetAsync("Photos.Settings", JsonSerializer.Serialize(value));
    }

    // ---- Чтение ----

    /// <summary>Снимки наряда без самих байтов — их отдают по одному, когда понадобятся.</summary>
    public async Task<List<PhotoRow>> ListAsync(int orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var rows = await db.OrderPhotos.AsNoTracking().Include(p => p.Employee)
            .Where(p => p.WorkOrderId == orderId).OrderBy(p => p.TakenAt).ThenBy(p => p.Id).ToListAsync();
        var inBase = (await db.OrderPhotoData.Where(d => d.Photo.WorkOrderId == orderId)
            .Select(d => d.Id).ToListAsync()).ToHashSet();
        return rows.Select(p => Row(p, inBase.Contains(p.Id))).ToList();
    }

    public async Task<int> CountAsync(int orderId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        return await db.OrderPhotos.CountAsync(p => p.WorkOrderId == orderId);
    }

    /// <summary>
    /// Добавляет снимок. <paramref name="jpeg"/> уже сжат в <see cref="PhotoJpeg"/> —
    /// здесь только проверка и запись. Запись не меняет наряд, поэтому его блокировку не берём.
    /// </summary>
    public async Task<PhotoRow> AddAsync(int orderId, PhotoKind kind, byte[] jpeg)
    {
        session.Demand("добавлять снимки");
        license.DemandModule("photos");
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            throw new ServiceException("Это не снимок в формате JPEG.");
        if (jpeg.Length > MaxBytes)
            throw new ServiceException($"Снимок больше {MaxBytes / (1024 * 1024)} МБ — уменьшите его.");
        await using var db = await dbFactory.CreateDbContextAsync();
        var order = await db.WorkOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == orderId)
                    ?? throw new ServiceException("Заказ-наряд не найден.");
        if (order.Status == WorkOrderStatus.Closed)
            throw new ServiceException($"Наряд № {orderId} проведён — машина выдана, снимки при приёмке к нему уже не добавить.");
        if (await db.OrderPhotos.CountAsync(p => p.WorkOrderId == orderId) >= MaxPerOrder)
            throw new ServiceException($"К наряду уже {MaxPerOrder} снимков — больше не нужно. Лишние можно удалить.");

        var now = clock.Now;
        var photo = db.OrderPhotos.Add(new OrderPhoto
        {
            WorkOrderId = orderId, Kind = kind, TakenAt = now,
            EmployeeId = session.EmployeeId, Pc = pc.Name, Size = jpeg.Length,
        }).Entity;

        if (paths.IsServerBase)
        {
            // Большая база: байты идут в базу вместе со сведениями.
            db.OrderPhotoData.Add(new OrderPhotoData { Photo = photo, Jpeg = jpeg });
            await db.SaveChangesAsync();
            // Сотрудник нужен для строки списка.
            await db.Entry(photo).Reference(p => p.Employee).LoadAsync();
            return Row(photo, true);
        }

        // Малая база: в таблице остаются только сведения, сами файлы — в папку базы. Запись идёт в две
        // системы (база и файл): файл не записался → убираем строку, чтобы в базе не висел снимок
        // без самого снимка.
        await db.SaveChangesAsync();            // id снимка — в имя файла
        photo.FileName = FileNameOf(photo);
        var file = Path.Combine(paths.PhotosDir, photo.FileName);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, jpeg);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            db.OrderPhotos.Remove(photo);
            await db.SaveChangesAsync();
            throw new ServiceException("Снимок не сохранился в папку " + paths.PhotosDir + ": " + ex.Message);
        }
        await db.SaveChangesAsync();
        await db.Entry(photo).Reference(p => p.Employee).LoadAsync();
        return Row(photo, false);
    }

    public async Task<byte[]> ReadAsync(int photoId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var photo = await FindAsync(db, photoId);
        var bytes = await db.OrderPhotoData.Where(d => d.Id == photoId).Select(d => d.Jpeg).FirstOrDefaultAsync();
        if (bytes is not null) return bytes;
        if (AwayOf(photo, inBase: false) is { } away) throw new ServiceException(away);
        var file = Path.Combine(paths.PhotosDir, photo.FileName);
        if (!File.Exists(file)) throw new ServiceException("Файла снимка нет в папке — его удалили не из программы.");
        return await File.ReadAllBytesAsync(file);
    }

    /// <summary>
    /// Путь к отдельному файлу для «показать полностью» — внешняя программа просмотра открывает файл
    /// по имени, а не из памяти. В большой базе байты кладём во временную папку; в малой — отдаём файл
    /// из папки снимков. Временный файл здесь не удаляется.
    /// </summary>
    public async Task<string?> FileOfAsync(int photoId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var photo = await FindAsync(db, photoId);
        var bytes = await db.OrderPhotoData.Where(d => d.Id == photoId).Select(d => d.Jpeg).FirstOrDefaultAsync();
        if (bytes is not null)
        {
            var temp = Path.Combine(Path.GetTempPath(), "VelvoRix-photos", $"{photo.WorkOrderId}-{photo.Id}.jpg");
            Directory.CreateDirectory(Path.GetDirectoryName(temp)!);
            await File.WriteAllBytesAsync(temp, bytes);
            return temp;
        }
        var file = Path.Combine(paths.PhotosDir, photo.FileName);
        return AwayOf(photo, inBase: false) is null && File.Exists(file) ? file : null;
    }

    public async Task DeleteAsync(int photoId)
    {
        session.Demand("удалять снимки");
        await using var db = await dbFactory.CreateDbContextAsync();
        var photo = await db.OrderPhotos.FirstOrDefaultAsync(p => p.Id == photoId) ?? throw new ServiceException("Снимок не найден.");
        // Удалять можно везде, но самого снимка здесь нет только если он живёт на другом компьютере.
        if (!await db.OrderPhotoData.AnyAsync(d => d.Id == photoId) && IsFileElsewhere(photo))
            throw new ServiceException($"Снимок хранится на компьютере «{photo.Pc}» — удалите его там.");
        db.OrderPhotos.Remove(photo);
        await db.SaveChangesAsync();
        if (IsFileHere(photo)) TryDelete(Path.Combine(paths.PhotosDir, photo.FileName));
    }

    // ---- Обслуживание ----

    /// <summary>
    /// Переносит в общую базу файлы снимков, которые этот компьютер сам записал в свою папку
    /// и которых в базе ещё нет.
    /// </summary>
    public async Task<int> MoveFilesToBaseAsync()
    {
        if (!paths.IsServerBase) return 0;
        await using var db = await dbFactory.CreateDbContextAsync();
        db.AllowedWhenReadOnly = true;
        var photos = await db.OrderPhotos.IgnoreQueryFilters()
            .Where(p => p.Pc == pc.Name && p.FileName != "" && !db.OrderPhotoData.Any(d => d.Id == p.Id)).ToListAsync();
        var moved = 0;
        foreach (var photo in photos)
        {
            var file = Path.Combine(paths.PhotosDir, photo.FileName);
            if (!File.Exists(file)) continue;            // папку удалили из-под программы — сведения остаются без снимка
            db.OrderPhotoData.Add(new OrderPhotoData
            {
                Id = photo.Id,                           // ключ — id снимка
                Jpeg = await File.ReadAllBytesAsync(file),
            });
            photo.FileName = "";
            await db.SaveChangesAsync();
            TryDelete(file);
            moved++;
        }
        if (moved > 0) logger.LogInformation("Photos moved from the folder of this PC into the base: {Count}", moved);
        return moved;
    }

    /// <summary>
    /// Удаляет снимки проведённых и удалённых нарядов старше срока из настроек. Раз в день: день последней
    /// уборки хранится в настройках, <paramref name="force"/> убирает без оглядки на него.
    /// </summary>
    public async Task<int> SweepAsync(bool force = false)
    {
        var now = clock.Now;
        var today = now.Date;
        var day = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Сегодня уже убирали — второй раз не нужно.
        if (!force && await settings.GetAsync("Photos.Swept") == day) return 0;

        var config = await GetSettingsAsync();
        var before = today.AddDays(-config.KeepDays);
        await using var db = await dbFactory.CreateDbContextAsync();
        db.AllowedWhenReadOnly = true;
        // Берутся снимки этого компьютера и те, что лежат в базе: файлы чужих компьютеров отсюда не удалить.
        var all = await db.OrderPhotos
            .Where(p => p.Pc == pc.Name || db.OrderPhotoData.Any(d => d.Id == p.Id))
            .Where(p => p.WorkOrder.Status == WorkOrderStatus.Closed && p.WorkOrder.ClosedAt < before).ToListAsync();
        all.AddRange(await db.OrderPhotos.IgnoreQueryFilters()
            .Where(p => p.Pc == pc.Name || db.OrderPhotoData.Any(d => d.Id == p.Id))
            .Where(p => p.WorkOrder.IsDeleted && p.WorkOrder.DeletedAt < before).ToListAsync());
        var old = all.DistinctBy(p => p.Id).ToList();
        db.OrderPhotos.RemoveRange(old);
        try
        {
            await db.SaveChangesAsync();
        }
        catch (DbUpdateConcurrencyException)
        {
            // Снимок успел удалить другой вход — повторять уже нечего.
            return 0;
        }
        // Снимок в базе — его байты ушли вместе со строкой; файлами здесь остаются только
        // снимки, которые этот компьютер записал сам.
        foreach (var photo in old.Where(IsFileHere))
            TryDelete(Path.Combine(paths.PhotosDir, photo.FileName));

        await settings.SetAsync("Photos.Swept", day);    // после всего — упавший вход выметет в другой раз
        if (old.Count > 0) logger.LogInformation("Photos removed after {Days} days: {Count}", config.KeepDays, old.Count);
        return old.Count;
    }

    /// <summary>Удаляет папку со снимками целиком.</summary>
    public static void DeleteFolder(AppPaths paths)
    {
        try
        {
            if (Directory.Exists(paths.PhotosDir)) Directory.Delete(paths.PhotosDir, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Папку со снимками не удалось убрать — это не повод прерывать остальное.
        }
    }

    /// <summary>Снимок снят на этом компьютере.</summary>
    private bool IsThisPc(OrderPhoto photo) => string.Equals(photo.Pc, pc.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Файл снимка записал этот компьютер и он ещё не переведён в общую базу.</summary>
    private bool IsFileHere(OrderPhoto photo) => photo.FileName != "" && IsThisPc(photo);
    private bool IsFileElsewhere(OrderPhoto photo) => photo.FileName != "" && !IsThisPc(photo);

    /// <summary>Почему снимок не показать: он на другом компьютере или самих байтов нет после резервной копии.</summary>
    private string? AwayOf(OrderPhoto photo, bool inBase)
    {
        if (inBase || IsFileHere(photo)) return null;
        if (photo.FileName == "")
            return "Самого снимка в базе нет: базу восстановили из резервной копии, а снимки в копии не входят.";
        return paths.IsServerBase
            ? $"Снимок пока на компьютере «{photo.Pc}»: в общую базу он перейдёт сам, когда там откроют программу."
            : $"Снимок хранится на компьютере «{photo.Pc}» — посмотрите его там.";
    }

    private PhotoRow Row(OrderPhoto p, bool inBase) => new(
        p.Id, p.WorkOrderId, p.Kind, p.TakenAt, p.Employee?.FullName, p.Pc, p.Size, AwayOf(p, inBase));

    /// <summary>
    /// Имя файла в папке снимков: «2026-09\123\456.jpg» — по месяцу и наряду, чтобы папка не превращалась
    /// в свалку из десятков тысяч файлов. Id снимка уже есть после первого сохранения.
    /// </summary>
    private static string FileNameOf(OrderPhoto photo) => Path.Combine(
        photo.TakenAt.ToString("yyyy-MM", CultureInfo.InvariantCulture),
        photo.WorkOrderId.ToString(CultureInfo.InvariantCulture),
        photo.Id.ToString(CultureInfo.InvariantCulture) + ".jpg");
    /// <summary>Сведения о снимке без его байтов.</summary>
    private static async Task<OrderPhoto> FindAsync(AppDbContext db, int photoId) =>
        await db.OrderPhotos.AsNoTracking().FirstOrDefaultAsync(p => p.Id == photoId)
        ?? throw new ServiceException("Снимок не найден.");

    private void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
            var dir = Path.GetDirectoryName(file);
            if (dir is not null && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(ex, "A photo file was not removed: {File}", file);
        }
    }
}
