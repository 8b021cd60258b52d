using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using VelvoRix.Services.Updates;

namespace VelvoRix.Services.Errors;

/// <summary>
/// Отчёт об ошибке, который программа отсылает разработчику. Вместо недоумённого:
/// «меня выкинуло, дальше не работает» — текст исключения, где случилось, какая версия,
/// в какой сборке (стабильной или проверочной) и на каком устройстве.
/// </summary>
/// <remarks>
/// <para>
/// Форматы <see cref="Json"/> и <see cref="ToText"/> — договорённость с сервером
/// <c>server/src/errors.ts</c> (лимиты полей, тот же порядок строк). Менять — только вместе.
/// </para>
/// <para>
/// Отчёт собирается из чужого текста исключения, который может содержать личные сведения:
/// пароль в подключении к базе, сетевой путь, имя пользователя. Поэтому
/// прежде чем текст покинет машину, он проходит <see cref="ErrorScrubber.Clean"/>: и при
/// сборке отчёта, и перед отправкой.
/// </para>
/// </remarks>
public sealed record ErrorReport
{
    /// <summary>Номер формата конверта. При смене формата меняется и номер.</summary>
    public const int CurrentFormat = 1;

    /// <summary>Предел текста исключения; сервер оставляет столько же.</summary>
    public const int MaxMessage = 2000;

    /// <summary>Предел трассы; сервер оставляет столько же.</summary>
    public const int MaxStack = 24000;

    /// <summary>Настройки конверта: имена полей в веб-стиле, без отступов.</summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    /// <summary>Строка трассы: <c>at имя.имя.Метод(типы) in путь:line N</c>. Неточность не страшна: уйдёт «где не узнали».</summary>
    private static readonly Regex Frame = new(
        @"^\s*at (?<method>.+?)(?: in .+)?$",
        RegexOptions.CultureInvariant);

    /// <summary>Номер, под которым отчёт виден и на сервере, и в ленте.</summary>
    public required string Id { get; init; }

    /// <summary>Номер формата, с которым собран отчёт.</summary>
    public int Format { get; init; } = CurrentFormat;

    /// <summary><see cref="ErrorKinds"/>: экран, фоновая работа, крах или невозможность начать.</summary>
    public required string Kind { get; init; }

    /// <summary>Полное имя типа исключения, а не короткое: <c>System.InvalidOperationException</c>, а не <c>InvalidOperationException</c>.</summary>
    public required string Type { get; init; }

    /// <summary>Текст исключения, очищенный от личных сведений; длинное обрезается.</summary>
    public required string Message { get; init; }

    /// <summary>Где, по трассе: метод программы, ближайший к месту ошибки. Пустая строка, если трассы нет.</summary>
    public required string Where { get; init; }

    /// <summary>Стек вызовов целиком: тип и текст, затем строки трассы; внутренние исключения — строками <c>---&gt; тип: текст</c> с той же трассой. Оно и есть самый нужный разработчику кусок.</summary>
    public required string Stack { get; init; }

    /// <summary>Версия программы, как на экране программы, например <c>1.1.46</c>.</summary>
    public required string Version { get; init; }

    /// <summary>Канал обновлений: <c>main</c> или <c>test</c>. Пустая строка — сборка из исходников.</summary>
    public required string Channel { get; init; }

    /// <summary>Идентификатор установки; у разных компьютеров он разный. Пустая строка, если он не годится.</summary>
    public required string Install { get; init; }

    /// <summary>Где хранятся данные: <c>sqlite</c> или <c>postgres</c>.</summary>
    public required string Database { get; init; }

    /// <summary>Название и сборка Windows, разрядность: <c>Windows 11 (10.0.26100), 64-бит</c>.</summary>
    public required string Windows { get; init; }

    /// <summary>Версия среды исполнения: <c>.NET 10.0.0</c>.</summary>
    public required string Runtime { get; init; }

    /// <summary>Момент, когда отчёт собрали (по часам компьютера, с его смещением).</summary>
    public required DateTimeOffset Time { get; init; }

    /// <summary>Момент последней ошибки этого разбора; до первого повтора равен <see cref="Time"/>.</summary>
    public required DateTimeOffset Last { get; init; }

    /// <summary>Сколько раз подряд эта ошибка вышла до отправки. Считается на компьютере: одинаковые ошибки группируются там, а не на сервере.</summary>
    public int Count { get; init; } = 1;

    /// <summary>
    /// Отпечаток для группировки и разбора. Считается из типа исключения и места: номер, время,
    /// версия не входят, поэтому одна и та же ошибка даёт один отпечаток со всех компьютеров и за
    /// всё время.
    /// </summary>
    [JsonIgnore]
    public string Fingerprint => Convert.ToHexStringLower(
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Type + "\n" + Where)))[..16];

    /// <summary>Отчёт конвертом для отправки.</summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Отчёт из конверта; пусто — чужой или повреждённый файл.</summary>
    public static ErrorReport? FromJson(ReadOnlySpan<byte> json)
    {
        try
        {
            // Missing required members also throw JsonException, so an incomplete file yields null
            // as well; a literal JSON null also returns null.
            return JsonSerializer.Deserialize<ErrorReport>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Короткий отчёт обратной связью: те же сведения, но не конвертом, а столбиком, который видно
    /// сразу и который сотрудник дословно перепишет в письмо. Тот же порядок, что на сервере.
    /// </summary>
    public string ToText()
    {
        // Converts to this computer's zone, so the printed time can differ from the offset stored
        // in Time.
        var when = Time.ToLocalTime();
        // The suffix appears only once Repeated has merged reports, because a fresh report has
        // Count 1.
        var repeats = Count > 1
            ? $", повторилась {Count} раз(а), последний раз {Last.ToLocalTime():dd.MM.yyyy HH:mm}"
            : "";

        // The line order matches the server's text; any Channel other than main or test prints as
        // unknown, and any Database other than postgres prints as local.
        return new StringBuilder()
            .AppendLine($"Ошибка: {Type}")
            .AppendLine($"Текст: {Message}")
            .AppendLine($"Где: {(Where.Length > 0 ? Where : "не определено")}")
            .AppendLine($"Когда: {when:dd.MM.yyyy HH:mm}{repeats}")
            .AppendLine($"Версия: {Version}, канал обновлений: {(Channel == "test" ? "проверочный" : Channel == "main" ? "основной" : "не известен")}")
            .AppendLine($"База: {(Database == "postgres" ? "на сервере (несколько компьютеров)" : "на этом компьютере")}")
            .AppendLine($"Windows: {Windows}, {Runtime}")
            .AppendLine($"Номер установки: {(Install.Length > 0 ? Install : "не известен")}")
            .AppendLine($"Номер отчёта: {Id}")
            .AppendLine()
            .AppendLine("Подробности для разработчика:")
            .Append(Stack)
            .ToString();
    }

    /// <summary>
    /// Собирает отчёт из исключения. Сведения о программе и момент передаются аргументами и не
    /// читаются здесь из часов — так порядок строк, обрезка и снятие обёрток
    /// <see cref="TargetInvocationException"/> проверяются без сети и файлов.
    /// </summary>
    public static ErrorReport From(System.Exception error, string kind, ErrorContext context, DateTimeOffset now)
    {
        // main supplies Type, Message and Where; Stack is built from the outer error so the
        // wrappers still appear in it.
        var main = Unwrap(error);

        // Стек всей цепочки, начиная с внешнего исключения, а не только снятого из-под обёрток.
        var whole = ErrorScrubber.Clean(Describe(error, 0));

        // Every text is cleaned before it is cut, so a cut cannot leave a partial secret that the
        // scrubber no longer recognises. Time and Last start equal and Count starts at 1.
        return new ErrorReport
        {
            Id = CheckIn.NewId(),
            Kind = ErrorKinds.All.Contains(kind) ? kind : ErrorKinds.Ui,
            Type = main.GetType().FullName ?? main.GetType().Name,
            Message = Cut(ErrorScrubber.Clean(main.Message), MaxMessage),
            Where = PlaceOf(main, error),
            Stack = Cut(whole, MaxStack),
            Version = context.Version,
            Channel = context.Channel ?? "",
            Install = CheckIn.IsValid(context.Install) ? context.Install : "",
            Database = context.Database,
            Windows = WindowsName(),
            Runtime = $".NET {Environment.Version.ToString(3)}",
            Time = now,
            Last = now
        };
    }

    /// <summary>
    /// Вид отчёта, когда та же ошибка вышла ещё: счётчики складываются, момент последней —
    /// самый поздний из двух. Отпечаток от этого не меняется.
    /// </summary>
    public ErrorReport Repeated(ErrorReport again) => this with
    {
        Count = Math.Min(Count + again.Count, 1_000_000),
        Last = again.Last > Last ? again.Last : Last
    };

    /// <summary>
    /// Снимает верхние обёртки: <see cref="TargetInvocationException"/> от вызова через рефлексию
    /// и <see cref="AggregateException"/> с одним внутренним. Полезное исключение под ними. XAML-разбор
    /// <c>MainWindow.Loaded</c> бросил <c>XamlParseException</c> с сообщением `Exception has been
    /// thrown by the target of an invocation.` — разработчик не увидел бы тип, который нужен для
    /// починки, если бы не снял обёртку.
    /// </summary>
    private static System.Exception Unwrap(System.Exception error)
    {
        var current = error;
        // At most 10 layers are removed; a deeper chain returns whatever sits at the tenth step.
        for (var steps = 0; steps < 10; steps++)
        {
            // An AggregateException with two or more inner exceptions stays as it is, because no
            // single cause can be chosen.
            var next = current switch
            {
                TargetInvocationException target => target.InnerException,
                AggregateException { InnerExceptions.Count: 1 } aggregate => aggregate.InnerExceptions[0],
                _ => null
            };

            // `XamlParseException` — обёртка загрузчика XAML, в этой сборке тип не виден.
            // Берём её только по полному имени, чтобы не зависеть от пакета.
            next ??= current.GetType().FullName == "System.Windows.Markup.XamlParseException"
                ? current.InnerException
                : null;

            if (next is null)
                return current;

            current = next;
        }

        return current;
    }

    /// <summary>
    /// Первый кадр трассы из кода программы: сначала в снятом исключении, затем во внешнем.
    /// Обёртки вносят собственные кадры (рефлексия, XAML-разбор), на них разработчику ничего не показать.
    /// Если кадров VelvoRix нет вовсе, в <c>Where</c> уходит первый распознанный кадр.
    /// </summary>
    private static string PlaceOf(System.Exception main, System.Exception outer)
    {
        string? firstNonEmpty = null;
        // When nothing was unwrapped, the same trace is not scanned twice.
        var stacks = ReferenceEquals(main, outer)
            ? new[] { main }
            : new[] { main, outer };

        foreach (var stack in stacks)
        {
            // Traces are split on '\n' and a trailing '\r' is stripped, so CRLF traces match too.
            var lines = (stack.StackTrace ?? "").Split('\n');
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r');
                // Lines that do not start with "at", such as "--- End of stack trace ... ---",
                // fail the match and are skipped.
                var match = Frame.Match(line);
                if (!match.Success) continue;

                var method = match.Groups["method"].Value;
                // Ordinal comparison makes the prefix check independent of the current culture.
                if (method.StartsWith("VelvoRix.", StringComparison.Ordinal))
                    return Cut(method, 400);

                // The group needs at least one character, so the fallback is the first recognised
                // frame and never an empty string.
                firstNonEmpty ??= method;
            }
        }

        return Cut(firstNonEmpty ?? "", 400);
    }

    /// <summary>
    /// Полное описание исключения вместе с цепочкой внутренних исключений, не глубже пяти уровней.
    /// У <c>AggregateException</c> берутся все внутренние (до пяти), а не только первое из
    /// <see cref="Exception.InnerException"/>.
    /// </summary>
    private static string Describe(System.Exception error, int depth)
    {
        // The message is cut here but not cleaned; From cleans the whole result afterwards.
        var text = new StringBuilder()
            .Append(error.GetType().FullName)
            .Append(": ")
            .Append(Cut(error.Message, MaxMessage));

        if (!string.IsNullOrEmpty(error.StackTrace))
            text.Append('\n').Append(error.StackTrace.TrimEnd());

        // Depth runs from 0 to 5, so at most six levels are written and the deepest one lists no
        // inner exceptions.
        if (depth >= 5)
            return text.ToString();

        // Each level adds at most five children, so a wide tree can grow large; the whole result
        // is then cut to MaxStack.
        IEnumerable<System.Exception> inner = error is AggregateException aggregate
            ? aggregate.InnerExceptions.Take(5)
            : error.InnerException is { } exception ? [exception] : [];

        foreach (var next in inner)
            text.Append("\n ---> ").Append(Describe(next, depth + 1));

        return text.ToString();
    }

    /// <summary>
    /// The result can be one character longer than max: Cut("abcdef", 4) returns "abcd…", five
    /// characters.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    /// <summary>Название и сборка Windows вместе с разрядностью; понятнее номера из реестра: сборка 26100 — это Windows 11.</summary>
    public static string WindowsName()
    {
        if (!OperatingSystem.IsWindows())
            return Environment.OSVersion.VersionString;

        var version = Environment.OSVersion.Version;
        // Windows 10 and 11 both report major version 10; only build 22000 and above marks Windows
        // 11.
        var name = version.Major == 10 && version.Build >= 22000
            ? "Windows 11"
            : version.Major == 10
                ? "Windows 10"
                : "Windows";

        // The invariant culture keeps the digits and separators the same on every system locale.
        return string.Create(CultureInfo.InvariantCulture, $"{name} ({version.Major}.{version.Minor}.{version.Build}), {(Environment.Is64BitOperatingSystem ? 64 : 32)}-бит");
    }
}
