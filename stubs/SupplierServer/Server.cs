// Стенд поставщиков: один HTTP-сервер на loopback (127.0.0.1, свободный порт). Отвечает на вызовы клиентов
// Шате-М (api/v1/…), АвтоЕвро (api/v2/json/…), Иксоры (soap/ApiService.asmx/…), 4tochki (WCF/ClientService.svc),
// Форум-Авто (v2/…), Армтека (api/ws_…), Автотрейда (корень, «?json»), Росско (service/v2.1/…), Автопитера (v2/price)
// и сайтов на ABCP (остальные пути) — из их складов в памяти.
// Адрес сервера (Address) ставится клиентам адресом API в карточке поставщика.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Web;
using Loopback;

namespace SupplierServer;

/// <summary>Запрос, как его видит стенд: метод, путь без первой «/», параметры адреса и тело.</summary>
public sealed record Call(string Method, string Path, NameValueCollection Query, string Body, NameValueCollection Headers)
{
    public NameValueCollection Form => HttpUtility.ParseQueryString(Body);
}

/// <summary>Ответ стенда; Cookie — кука, которую ставит ответ (сессия Автопитера).</summary>
public sealed record Reply(int Status, string Body, string ContentType = "application/json", string? Cookie = null);

public sealed class Server : IDisposable
{
    private readonly object _gate = new();
    private readonly LoopbackListener _http;

    public Server() => _http = new(context =>
    {
        Answer(context);
        return Task.CompletedTask;
    });

    public string Address => _http.Url;
    public Shop ShateM { get; } = new("Шате-М");
    public Shop Ixora { get; } = new("Иксора");
    public Shop Abcp { get; } = new("Авторусь");
    public Shop AutoEuro { get; } = new("АвтоЕвро");
    public Shop FourTochki { get; } = new("4tochki");
    public Shop ForumAuto { get; } = new("Форум-Авто");
    public Shop Armtek { get; } = new("Армтек");
    /// <summary>Ключ API Автотрейда — 32 знака.</summary>
    public Shop Autotrade { get; } = new("Автотрейд") { Password = "secret".PadRight(32, '0') };
    public Shop Rossko { get; } = new("Росско");
    public Shop Autopiter { get; } = new("Автопитер");

    private void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        var call = new Call(request.HttpMethod, request.Url!.AbsolutePath.TrimStart('/'),
            HttpUtility.ParseQueryString(request.Url.Query), reader.ReadToEnd(), request.Headers);
        Reply reply;
        lock (_gate)
            reply = call.Path.StartsWith("api/v1/", StringComparison.Ordinal) ? ShateMApi.Answer(ShateM, call)
                : call.Path.StartsWith(AutoEuroApi.Prefix, StringComparison.Ordinal) ? AutoEuroApi.Answer(AutoEuro, call)
                : call.Path.StartsWith(IxoraApi.Prefix, StringComparison.Ordinal) ? IxoraApi.Answer(Ixora, call)
                : call.Path == FourTochkiApi.Path ? FourTochkiApi.Answer(FourTochki, call)
                : call.Path.StartsWith(RosskoApi.Prefix, StringComparison.Ordinal) ? RosskoApi.Answer(Rossko, call)
                : call.Path == AutopiterApi.Path ? AutopiterApi.Answer(Autopiter, call)
                : call.Path.StartsWith(ForumAutoApi.Prefix, StringComparison.Ordinal) ? ForumAutoApi.Answer(ForumAuto, call)
                : call.Path.StartsWith(ArmtekApi.Prefix, StringComparison.Ordinal) ? ArmtekApi.Answer(Armtek, call)
                : call.Path.Length == 0 ? AutotradeApi.Answer(Autotrade, call)
                : AbcpApi.Answer(Abcp, call);
        var bytes = Encoding.UTF8.GetBytes(reply.Body);
        context.Response.StatusCode = reply.Status;
        context.Response.ContentType = reply.ContentType + "; charset=utf-8";
        if (reply.Cookie is not null) context.Response.AppendHeader("Set-Cookie", reply.Cookie);
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    public void Dispose() => _http.Dispose();
}
