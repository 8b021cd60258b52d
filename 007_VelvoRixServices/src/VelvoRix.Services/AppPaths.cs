using Microsoft.Data.Sqlite;

namespace VelvoRix.Services;

/// <summary>
/// Где лежит локальная база и прочее рабочее имущество программы. Открместно
/// недоступно для записи, поэтому весь изменяемый каталог работы — рядом с
/// программой, в <c>C:\CarData</c>. Его можно переопределить переменной
/// <see cref="DataDirVariable"/>, скажем на сетевой диск, чтобы базой пользовались
/// с нескольких рабочих мест: SQLite открывает файл поверх сети штатно, и блокирует
/// всех так, что у каждого своя копия не заводится.
/// </summary>
public sealed class AppPaths
{
    /// <summary>Каталог по умолчанию для рабочих данных.</summary>
    public const string DefaultDataDir = "C:\\CarData";

    /// <summary>Переменная окружения, задающая другой каталог.</summary>
    public const string DataDirVariable = "VELVORIX_DATA";

    /// <summary>Признак отладочной сборки. На случай, если каталог когда-нибудь вернут.</summary>
    public const bool IsDebugBuild = false;

    /// <summary>Тот же каталог, но отдельный, чтобы отладка не трогала настоящую базу.</summary>
    public const string DebugDataDir = "C:\\CarData-dev";


    /// <summary>
    /// Переменная окружения с адресом сетевой базы. Непуста: переменная хранит
    /// строку подключения целиком, а она непуста. Так не заводить второго
    /// указателя, который разошелся бы с первым.
    /// </summary>
    public const string ServerVariable = "VELVORIX_POSTGRES";

    /// <param name="server">
    /// Строка подключения сетевой базы, если она задана. Несколько компьютеров одного
    /// сервиса берут ее из переменной окружения или из <c>server.json</c> в каталоге
    /// данных, откуда адрес читают все одинаково.
    /// </param>
    public AppPaths(string dataDir, string? server = null)
    {
        DataDir = Path.GetFullPath(dataDir);
        Server = string.IsNullOrWhiteSpace(server) ? null : server;
    }

    /// <summary>
    /// Каталог данных. Из переменной окружения либо каталог по умолчанию.
    /// </summary>
    public static AppPaths FromEnvironment()
    {
        string? variable = Environment.GetEnvironmentVariable(DataDirVariable);
        if (string.IsNullOrWhiteSpace(variable))
        {
            // Предыдущую версию выкладывали с переименованным модулем. Кто задал ей
            // каталог переменной, тот останется при своем.
            variable = Environment.GetEnvironmentVariable("AUTOSERVICE_DATA");
        }

        string dataDir = DataDirFrom(variable);

        // Сетевая база: переменная VELVORIX_POSTGRES, а иначе файл server.json в том же
        // каталоге. Только в нем адрес рассказывают остальным рабочие места: сеть
        // аварийна и переменная бывает не у всех.
        string? server = Environment.GetEnvironmentVariable(ServerVariable);
        string? problem = null;
        if (string.IsNullOrWhiteSpace(server))
        {
            try
            {
                server = ServerConnection.Load(dataDir)?.ConnectionString;
            }
            catch (ServiceException exception)
            {
                // Файл задан, но не годен. Стало бы молчаливым обратным к SQLite, а это
                // расходящиеся базы, так что только предупредим и уйдем на свою.
                problem = exception.Message;
            }
        }

        return new AppPaths(dataDir, server) { ServerProblem = problem };
    }

    /// <summary>Чистая разрешающая часть, без обращения к переменным окружения.</summary>
    internal static string DataDirFrom(string? variable) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(variable) ? DefaultDataDir : variable);

    /// <summary>
    /// Почему не взят файл сетевой базы, если он был задан и не годен. Годится объяснить
    /// это на входе, а то приложение молча ушло бы в свою базу, которую вторая касса не
    /// увидит, и никто не разберется почему.
    /// </summary>
    public string? ServerProblem { get; private init; }

    /// <summary>Каталог данных.</summary>
    public string DataDir { get; }

    /// <summary>
    /// Строка подключения сетевой базы PostgreSQL, если она задана. Пустая — работаем
    /// локально, в своей базе SQLite. Такая база у одной системы бывает одна, поэтому
    /// раскладка предполагает, что разом работает один компьютер.
    /// </summary>
    public string? Server { get; }

    /// <summary>Работаем ли с сетевой базой, а не со своей.</summary>
    public bool IsServerBase => Server is not null;

    /// <summary>Файл локальной базы.</summary>
    public string DatabasePath => Path.Combine(DataDir, "velvorix.db");

    /// <summary>Каталог резервных копий.</summary>
    public string BackupsDir => Path.Combine(DataDir, "backups");

    /// <summary>Каталог журналов.</summary>
    public string LogsDir => Path.Combine(DataDir, "logs");

    /// <summary>Каталог печатных форм.</summary>
    public string FilesDir => Path.Combine(DataDir, "files");

    /// <summary>Каталог фотографий автомобилей.</summary>
    public string PhotosDir => Path.Combine(DataDir, "photos");

    /// <summary>Строка подключения к локальной базе.</summary>
    public string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DatabasePath,
        ForeignKeys = true,
    }.ToString();

    /// <summary>Создает каталоги, если их нет.</summary>
    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(BackupsDir);
        Directory.CreateDirectory(LogsDir);
        Directory.CreateDirectory(FilesDir);
    }
}
