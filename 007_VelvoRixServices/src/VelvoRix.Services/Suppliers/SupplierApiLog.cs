namespace VelvoRix.Services.Suppliers;

/// <summary>
/// Журнал обмена с сайтом поставщика — чтобы не додумывали, а смотрели, что ушло и что ответило.
///
/// В журнал пишется как есть, но секреты замаскированы: ключи авторизации (Autotrade — GUID)
/// попадают в адреса запросов вида `.ashx?function=priceandstockupdatemulti&client=…&authorization=…`.
///
/// Тело ответа пишется целиком, даже если парсер его не распознал: на молчащем сайте снимок
/// страницы — единственный способ показать поддержке или самому свериться.
/// </summary>
public sealed class SupplierApiLog
{
    private const int MaxText = 300_000;
    private const int KeepFiles = 40;
    private readonly List<string?> _secrets;
    private readonly System.Text.StringBuilder _text = new();
    private string _supplier;

    public SupplierApiLog(string supplier, IEnumerable<string?> secrets)
    {
        _supplier = supplier;
        _secrets = secrets.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
    }

    public void Add(string title, string? text)
    {
        string masked = Mask(text ?? "");
        if (masked.Length > MaxText)
            masked = masked[..MaxText] + $"\n… (обрезано, всего {masked.Length} символов)";
        _text.AppendLine($"===== {DateTime.Now:HH:mm:ss} {title}").AppendLine(masked).AppendLine();
    }

    /// <summary>Маскирует секреты — и как есть, и percent-кодированными, как они уходят в адресе или форме.</summary>
    public string Mask(string text)
    {
        foreach (var secret in _secrets.OrderByDescending(s => s!.Length))
            text = text.Replace(secret!, "***", StringComparison.Ordinal)
                       .Replace(Uri.EscapeDataString(secret!), "***", StringComparison.Ordinal);
        return text;
    }

    /// <returns>Полный путь записанного файла.</returns>
    public string Save(string logsDir)
    {
        string dir = Path.Combine(logsDir, "supplier-api");
        Directory.CreateDirectory(dir);
        string safe = new(_supplier.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '-' : c).ToArray());
        string path = Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{safe}.txt");
        File.WriteAllText(path, $"{AppSettings.AppName} — обмен с поставщиком «{_supplier}»\n\n{_text}", System.Text.Encoding.UTF8);
        foreach (var old in new DirectoryInfo(dir).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
            try { old.Delete(); } catch (IOException) { /* занят — дождётся следующего захода */ }
        return path;
    }
}
