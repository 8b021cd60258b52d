using System.Globalization;
using System.IO;
using System.Text.Json;

namespace VelvoRix.Services.Orders;

/// <summary>
/// Черновики заказа на ПК — по одному файлу на черновик в папке
/// сотрудника. Файл переживает переустановку клиента. Чужие файлы
/// папка не забирает, а с нечитаемым файлом не падает — один битый
/// черновик удаляется и не мешает остальным.
/// </summary>
public sealed class OrderDraftStore(AppPaths paths)
{
    /// <summary>
    /// Invariant digits keep one folder per employee, whatever the machine's culture.
    /// </summary>
    private string Folder(int employeeId) => Path.Combine(paths.DataDir, "drafts",
        employeeId.ToString(CultureInfo.InvariantCulture));

    private string FileOf(int employeeId, string key) =>
        Path.Combine(Folder(employeeId), key + ".json");

    /// <summary>
    /// Сохранить текущий черновик заказа. Через временный файл и
    /// перенос — огрызок от сбоя при записи не подложится вместо
    /// настоящего файла.
    /// </summary>
    public bool TrySave(int employeeId, OrderDraft draft) => TrySaveFile(FileOf(employeeId, draft.Key), draft);

    /// <summary>Запись черновика в файл; ею же пишет <see cref="Stock.StockDraftStore"/>.</summary>
    internal static bool TrySaveFile<T>(string path, T draft)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // A crash mid-write leaves only the .tmp file. List reads "*.json", so it never picks
            // that file up, and the next save overwrites it.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(draft));
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only disk and permission failures turn into false. Any other exception, such as one
            // from serialization, still propagates.
            return false;
        }
    }

    /// <summary>Убрать использованный черновик.</summary>
    public void Delete(int employeeId, string key) => DeleteFile(FileOf(employeeId, key));

    internal static void DeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Все черновики по времени последней записи файла. В жизни
    /// черновиков мало — делать для них индексную таблицу дороже.
    /// </summary>
    public IReadOnlyList<OrderDraft> List(int employeeId)
    {
        var folder = Folder(employeeId);
        if (!Directory.Exists(folder)) return [];

        var drafts = new List<OrderDraft>();
        // Oldest write first, so the most recently saved draft ends the list.
        foreach (var file in new DirectoryInfo(folder).GetFiles("*.json")
                     .OrderBy(f => f.LastWriteTimeUtc))
        {
            // Only a JsonException deletes the file. A locked or unreadable file stays on disk for
            // the next call.
            try
            {
                var draft = JsonSerializer.Deserialize<OrderDraft>(File.ReadAllText(file.FullName));
                // A file holding the JSON literal null yields null and is skipped without being
                // deleted.
                if (draft is not null) drafts.Add(draft);
            }
            catch (JsonException) { DeleteFile(file.FullName); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return drafts;
    }
}
