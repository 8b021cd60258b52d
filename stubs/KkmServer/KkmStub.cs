// Замена KkmServer: касса (устройство 1) и терминал эквайринга (устройство 2) на loopback, по HTTP, разговор — JSON.
// Делает то, что ей прислали: смена открывается и закрывается, чек проверяется и получает номер, оплата картой одобряется,
// возврат на карту — только по известной оплате. Каждый ответ запоминается по IdCommand: повтор команды и GetRezult
// отдают его же.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Loopback;

namespace KkmServer;

public sealed class KkmStub : IDisposable
{
    public const int Kkt = 1, Terminal = 2;

    private readonly string? _login;
    private readonly Dictionary<string, JsonObject> _answers = [];
    private readonly Dictionary<string, decimal> _paid = [];
    private readonly object _lock = new();
    private readonly LoopbackListener _http;
    private DateTime? _shiftOpened;
    private int _session, _checkNumber;

    /// <param name="port">0 — свободный порт.</param>
    /// <param name="user">С логином и паролем пускает только с ними (Basic).</param>
    public KkmStub(int port = 0, string? user = null, string? password = null)
    {
        _login = user is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
        _http = new(ServeAsync, "localhost", port);
    }

    public string Url => _http.Url;

    /// <summary>Пробитые чеки — запросы RegisterCheck с присвоенными номерами.</summary>
    public List<JsonObject> Checks { get; } = [];

    /// <summary>Операции терминала: сумма со знаком (возврат — минус).</summary>
    public List<decimal> CardOperations { get; } = [];

    public bool ShiftOpen => _shiftOpened is not null;

    private async Task ServeAsync(HttpListenerContext context)
    {
        HttpListenerResponse response = context.Response;
        if (_login is not null && context.Request.Headers["Authorization"] != "Basic " + _login)
            response.StatusCode = 401;
        else
        {
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            JsonObject answer;
            lock (_lock) answer = Answer(JsonNode.Parse(reader.ReadToEnd())!.AsObject());
            byte[] body = Encoding.UTF8.GetBytes(answer.ToJsonString());
            response.ContentType = "application/json";
            await response.OutputStream.WriteAsync(body);
        }
        response.Close();
    }

    private JsonObject Answer(JsonObject command)
    {
        string name = command["Command"]?.GetValue<string>() ?? "";
        string? id = command["IdCommand"]?.ToString();
        if (name == "GetRezult")
            return id is not null && _answers.TryGetValue(id, out var kept)
                ? new JsonObject { ["Status"] = 0, ["Rezult"] = kept.DeepClone() }
                : Failed(3, "Команда с таким IdCommand не найдена");
        if (id is not null && _answers.TryGetValue(id, out var same))
            return (JsonObject)same.DeepClone();

        JsonObject answer = Execute(name, command);
        answer["IdCommand"] = id;
        if (id is not null)
            _answers[id] = (JsonObject)answer.DeepClone();
        return answer;
    }

    private JsonObject Execute(string name, JsonObject c) => name switch
    {
        "List" => Ok(new JsonObject
        {
            ["ListUnit"] = new JsonArray(
                Unit(Kkt, "Фискальный регистратор", "Касса-стенд", "0000000001"),
                Unit(Terminal, "Эквайринговый терминал", "Терминал-стенд", null)),
        }),
        "GetDataKKT" => Device(c, Kkt) ?? Ok(new JsonObject
        {
            ["SessionNumber"] = _session,
            ["Info"] = new JsonObject
            {
                ["SessionState"] = _shiftOpened is not { } opened ? 1 : DateTime.Now - opened > TimeSpan.FromHours(24) ? 3 : 2,
                ["SessionNumber"] = _session,
                ["FN_DateEnd"] = DateTime.Today.AddYears(1).ToString("dd.MM.yyyy"),
                ["OFD_Error"] = "",
            },
        }),
        "OpenShift" => Device(c, Kkt) ?? Cashier(c) ?? (ShiftOpen ? Failed(2, "Смена уже открыта") : OpenShift()),
        "CloseShift" => Device(c, Kkt) ?? Cashier(c) ?? (!ShiftOpen ? Failed(2, "Смена закрыта") : CloseShift()),
        "XReport" => Device(c, Kkt) ?? (!ShiftOpen ? Failed(2, "Смена закрыта") : Ok(new JsonObject { ["SessionNumber"] = _session })),
        "RegisterCheck" => Device(c, Kkt) ?? Cashier(c) ?? Register(c),
        "PayByPaymentCard" => Device(c, Terminal) ?? Pay(c),
        "ReturnPaymentByPaymentCard" => Device(c, Terminal) ?? Return(c),
        "Settlement" => Device(c, Terminal) ?? Ok(new JsonObject { ["Slip"] = $"Сверка итогов: операций {CardOperations.Count}, итого {CardOperations.Sum():0.00}" }),
        "ValidationMarkingCode" => Device(c, Kkt) ?? Validate(c),
        _ => Failed(3, $"Команда «{name}» не найдена"),
    };

    private JsonObject OpenShift()
    {
        _shiftOpened = DateTime.Now;
        _session++;
        _checkNumber = 0;
        return Ok(new JsonObject { ["SessionNumber"] = _session });
    }

    private JsonObject CloseShift()
    {
        _shiftOpened = null;
        return Ok(new JsonObject { ["SessionNumber"] = _session });
    }

    /// <summary>Чек: смена открыта, позиции есть, оплаты равны сумме позиций; номер — следующий в смене.</summary>
    private JsonObject Register(JsonObject c)
    {
        if (!ShiftOpen)
            return Failed(2, "Смена закрыта — чек не пробит");
        var lines = (c["CheckStrings"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(s => s["Register"]).OfType<JsonObject>().ToList();
        decimal sum = lines.Sum(l => Number(l["Amount"]));
        decimal paid = Number(c["Cash"]) + Number(c["ElectronicPayment"]) + Number(c["AdvancePayment"]) + Number(c["Credit"]) + Number(c["CashProvision"]);
        if (lines.Count == 0 || sum != paid)
            return Failed(2, $"Сумма позиций {sum:0.00} не равна оплатам {paid:0.00}");

        JsonObject check = (JsonObject)c.DeepClone();
        check["CheckNumber"] = ++_checkNumber;
        check["SessionNumber"] = _session;
        Checks.Add(check);
        return Ok(new JsonObject
        {
            ["CheckNumber"] = _checkNumber,
            ["SessionNumber"] = _session,
            ["URL"] = $"{Url}/check/{_session}/{_checkNumber}",
        });
    }

    private JsonObject Pay(JsonObject c)
    {
        decimal amount = Number(c["Amount"]);
        if (amount <= 0)
            return Failed(2, "Сумма оплаты должна быть больше нуля");
        string card = Guid.NewGuid().ToString("N");
        _paid[card] = amount;
        CardOperations.Add(amount);
        return Ok(new JsonObject { ["UniversalID"] = card, ["Slip"] = $"ОПЛАТА\nСумма: {amount:0.00}\nОДОБРЕНО" });
    }

    /// <summary>Возврат — только по известной оплате и не больше того, что по ней осталось.</summary>
    private JsonObject Return(JsonObject c)
    {
        decimal amount = Number(c["Amount"]);
        string? card = c["UniversalID"]?.ToString();
        if (card is null || !_paid.TryGetValue(card, out decimal left))
            return Failed(2, "Оплата для возврата не найдена");
        if (amount <= 0 || amount > left)
            return Failed(2, $"Вернуть можно не больше {left:0.00}");
        _paid[card] = left - amount;
        CardOperations.Add(-amount);
        return Ok(new JsonObject { ["Slip"] = $"ВОЗВРАТ\nСумма: {amount:0.00}\nОДОБРЕНО" });
    }

    /// <summary>Код «Честного знака»: GS1 DataMatrix с GTIN (01 + 14 цифр) и серийным номером (21) годен, прочее — нет.</summary>
    private static JsonObject Validate(JsonObject c)
    {
        var result = new JsonArray();
        foreach (JsonObject good in (c["GoodCodeDatas"] as JsonArray ?? []).OfType<JsonObject>())
        {
            string code = good["BarCode"]?.ToString() ?? "";
            bool valid = code.Length > 18 && code.StartsWith("01") && code[2..16].All(char.IsDigit) && code[16..18] == "21";
            result.Add(new JsonObject
            {
                ["ValidationResult"] = valid ? 15 : 5,
                ["DecryptionResult"] = valid ? "код проверен" : "код не распознан как код маркировки",
            });
        }
        return Ok(new JsonObject { ["MarkingCodeValidation"] = result });
    }

    private static JsonObject? Device(JsonObject c, int expected) =>
        c["NumDevice"] is { } n && n.GetValue<int>() == expected ? null : Failed(2, $"Устройство № {c["NumDevice"]} не найдено");

    private static JsonObject? Cashier(JsonObject c) =>
        string.IsNullOrWhiteSpace(c["CashierName"]?.ToString()) ? Failed(2, "Не указан кассир") : null;

    private static JsonObject Unit(int number, string type, string name, string? kktNumber) => new()
    {
        ["NumDevice"] = number, ["TypeDevice"] = type, ["IdTypeDevice"] = "Stub", ["NameDevice"] = name,
        ["KktNumber"] = kktNumber, ["Active"] = true, ["OnOff"] = true,
    };

    private static decimal Number(JsonNode? node) => node is null ? 0 : node.GetValue<decimal>();

    private static JsonObject Ok(JsonObject answer)
    {
        answer["Status"] = 0;
        answer["Error"] = "";
        return answer;
    }

    private static JsonObject Failed(int status, string error) => new() { ["Status"] = status, ["Error"] = error };

    public void Dispose() => _http.Dispose();
}
