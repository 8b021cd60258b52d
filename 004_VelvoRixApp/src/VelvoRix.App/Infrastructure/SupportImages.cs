namespace VelvoRix.App.Infrastructure;

using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using VelvoRix.Services;
using VelvoRix.Services.Support;
using Serilog;

/// <summary>Снимок экрана для обращения: из буфера, с диска, уменьшенный до сопроводительного вида.</summary>
/// <remarks>
/// Снимок из веб-редактора копируется как PNG-данные, а не как картинка: <c>Clipboard.GetImage</c> на PNG-массиве молча
/// возвращает пустоту, и вызывающая сторона видит «в буфере нет картинки». Длинная сторона — 1920: обращению картинка
/// нужна не как экран, а как факт — «не сработала кнопка», номер ошибки; всё крупнее только жрёт диск и полосу до сервера.
/// </remarks>
public static class SupportImages
{
    /// <summary>Расширения, которые WIC читает.</summary>
    public static readonly string[] Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".webp"];

    const int LongSide = 1920;
    const int PngLimit = 2 * 1024 * 1024;

    public static bool IsImageFile(string path) =>
        Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>Картинки из буфера обмена: проводник, снимок из редактора или экран; пусто — кадра там нет.</summary>
    public static IReadOnlyList<SupportImage> FromClipboard()
    {
        var images = new List<SupportImage>();
        try
        {
            if (Clipboard.ContainsFileDropList())
            {
                foreach (var file in Clipboard.GetFileDropList())
                    if (file is not null && IsImageFile(file))
                        images.Add(FromFile(file));
            }
            else if (Clipboard.ContainsData("PNG") && Clipboard.GetData("PNG") is MemoryStream png)
                images.Add(FromStream(png, Name()));
            else if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
                images.Add(FromBitmap(image, Name()));
        }
        // Буфер — чужой процесс: занят другой программой, COMException; PNG-поток — FileFormatException.
        // Ловится узко, не Exception: иначе из‑за этого не дойдёт до общего обработчика критичная
        // ошибка (OutOfMemory/AccessViolation), а пользователь увидит «неподдерживаемый формат» ровно
        // когда вокруг что-то по-настоящему сломалось.
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or NotSupportedException
            or IOException or System.IO.FileFormatException or ArgumentException)
        {
            Log.Warning(ex, "A picture from the clipboard was not read");
            throw new ServiceException("Снимок из буфера не прочитался — сохраните его в файл и нажмите «Прикрепить снимок…».", ex);
        }
        return images;
    }

    /// <summary>Один файл с диска; отказ — ошибка для пользователя, а не исключение в консоль отладчика.</summary>
    public static SupportImage FromFile(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return FromStream(stream, Path.GetFileNameWithoutExtension(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or System.IO.FileFormatException or ArgumentException)
        {
            throw new ServiceException($"«{Path.GetFileName(path)}» — не картинка или не открывается.", ex);
        }
    }

    /// <summary>Кадр экрана: уменьшить и выбрать формат по итоговому размеру.</summary>
    public static SupportImage FromBitmap(BitmapSource bitmap, string name)
    {
        var shrunk = Shrink(bitmap);
        var png = Encode(new PngBitmapEncoder(), shrunk);

        if (png.Length <= PngLimit)
            return new SupportImage($"{name}.png", "image/png", png);

        return new SupportImage($"{name}.jpg", "image/jpeg", Encode(new JpegBitmapEncoder { QualityLevel = 85 }, shrunk));
    }

    /// <summary>Миниатюра для строки списка картинок: декод сразу в уменьшенный размер.</summary>
    public static BitmapSource Thumbnail(SupportImage image)
    {
        var source = new BitmapImage();
        source.BeginInit();
        source.StreamSource = new MemoryStream(image.Data);
        source.DecodePixelHeight = 128;
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.EndInit();
        source.Freeze();
        return source;
    }

    static SupportImage FromStream(Stream stream, string name) =>
        FromBitmap(BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], name);

    /// <summary>24-битный цвет без альфы, длинная сторона — не больше LongSide.</summary>
    static BitmapSource Shrink(BitmapSource bitmap)
    {
        BitmapSource converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);
        if (Math.Max(bitmap.PixelWidth, bitmap.PixelHeight) <= LongSide)
            return converted;

        var ratio = (double)LongSide / Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        return new TransformedBitmap(converted, new ScaleTransform(ratio, ratio));
    }

    static byte[] Encode(BitmapEncoder encoder, BitmapSource source)
    {
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    static string Name() => $"Снимок экрана {DateTime.Now:yyyy-MM-dd HH-mm-ss}";
}
