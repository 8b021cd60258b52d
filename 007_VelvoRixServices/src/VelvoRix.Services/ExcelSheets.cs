using System.Data;
using System.IO;
using System.Text;
using ExcelDataReader;

namespace VelvoRix.Services;

/// <summary>
/// Общее для импортов из Excel: подключает кодовые страницы (ExcelReaderFactory без них на .NET Core не работает)
/// и читает файл по листам — значения ячеек, как есть.
/// </summary>
public static class ExcelSheets
{
    static ExcelSheets() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Каждый лист — отдельный список строк; ячейки читаются как есть.</summary>
    public static List<List<object?[]>> Read(string path)
    {
        var fileName = Path.GetFileName(path);   // в сообщении — только имя файла, не его путь в папках
        var sheets = new List<List<object?[]>>();

        try
        {
            // FileShare.ReadWrite lets the file open while Excel still holds it; otherwise that
            // case fails with IOException.
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);

            // The reader starts on the first sheet and NextResult steps to the next; an empty
            // sheet still adds an empty list, keeping sheet positions.
            do
            {
                var rows = new List<object?[]>();

                while (reader.Read())
                {
                    // Width is the sheet's FieldCount, so rows of one sheet share a length.
                    var row = new object?[reader.FieldCount];
                    for (var c = 0; c < row.Length; c++)
                        row[c] = reader.GetValue(c);

                    rows.Add(row);
                }

                sheets.Add(rows);
            }
            while (reader.NextResult());
        }
        // свое сообщение на каждое исключение; порядок — от частного к общему
        catch (FileNotFoundException)
        {
            throw new ServiceException($"Файла «{fileName}» нет — его переместили или удалили.");
        }
        catch (IOException ex)
        {
            // A missing folder also lands here: DirectoryNotFoundException is an IOException.
            throw new ServiceException($"Файл «{fileName}» не открывается: {ex.Message}");
        }
        catch (UnauthorizedAccessException)
        {
            throw new ServiceException($"Нет доступа к файлу «{fileName}» — скопируйте его, например, на рабочий стол.");
        }
        catch (ExcelDataReader.Exceptions.InvalidPasswordException)
        {
            throw new ServiceException($"Файл «{fileName}» защищён паролем — откройте его в Excel и сохраните без пароля.");
        }
        catch (Exception ex) when (ex is not ServiceException)
        {
            throw new ServiceException($"Файл «{fileName}» не читается как таблица Excel (.xls или .xlsx).");
        }

        return sheets;
    }
}
