/*
 * Runs outward-facing services end to end against in-process servers that each test starts and
 * drives itself: client messages through a Max bot, backup upload to Yandex Disk after device-code
 * sign-in, the support chat, scrubbed error reports and a signed update feed. Services come from
 * TestHost with the needed clients pointed at those servers' URLs. The update test changes the
 * static UpdateKeys.Override and restores it in finally so other tests see the default key.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using SecretProtector;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services;
using VelvoRix.Services.Cloud;
using VelvoRix.Services.Errors;
using VelvoRix.Services.Messages;
using VelvoRix.Services.Suppliers;
using VelvoRix.Services.Support;
using VelvoRix.Services.Updates;
using Velopack.Logging;

namespace VelvoRix.Tests.Messages;

/// <summary>Сообщения клиентам, копии на Яндекс Диске, чат поддержки, отчёты об ошибках и обновления — против замен серверов.</summary>
public sealed class MessagesTests
{
    /// <summary>
    /// Saves a new work order with a new client (with phone) and car, and returns the generated
    /// client and order ids.
    /// </summary>
    private static async Task<(int Client, int Order)> OrderAsync(TestHost host)
    {
        await using var db = await host.Get<Microsoft.EntityFrameworkCore.IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        var order = new WorkOrder
        {
            Date = DateTime.Now, Status = WorkOrderStatus.New,
            Client = new Client { Name = "Иванов Пётр", Phone = "+79161234567" },
            Car = new Car { Make = "Лада", Model = "Веста", PlateNumber = "А123АА77" },
        };
        db.WorkOrders.Add(order);
        await db.SaveChangesAsync();
        return (order.ClientId, order.Id);
    }

    [Fact]
    public async Task CarReadyReachesASubscribedClientAndTheReplyComesBack()
    {
        // The bot server expects the token "bot-key", which is the same token set on the service
        // below, and the factory points at its URL.
        using var max = new MaxBotApi.MaxBotApi("bot-key");
        await using var host = await TestHost.StartAsync(s => s
            .AddSingleton<ISecretProtector>(new AesSecretProtector())
            .AddSingleton<IMaxBotFactory>(new MaxBotFactory(max.Url)));
        var messages = host.Get<ClientMessageService>();
        // With quiet hours from 0 to 0, the sends below are expected to go out at whatever hour
        // the test runs.
        await messages.SaveSettingsAsync(MessageSettings.Default with { QuietFrom = 0, QuietTo = 0 });
        await messages.SetTokenAsync("bot-key", host.Get<IMaxBotFactory>());
        var (client, order) = await OrderAsync(host);

        // Before the client subscribes, CarReadyAsync throws and nothing is sent.
        var notSubscribed = await Assert.ThrowsAsync<ServiceException>(() => messages.CarReadyAsync(order));
        Assert.Contains("не подписан", notSubscribed.Message);
        Assert.Empty(max.Sent);

        using var messenger = host.Get<MessengerHost>();
        // The messenger host must run to handle the bot's incoming updates, such as the start
        // command below.
        messenger.Start();
        var link = await messages.SubscribeLinkAsync(client);
        // The text after "?start=" (7 characters) is passed as user 555 starting the bot, as
        // opening the link would do.
        max.Start(555, "Пётр", link![(link.IndexOf("?start=") + 7)..]);
        Assert.NotNull(await max.WaitSentAsync(m => m.Text.Contains("подписались")));

        await messages.CarReadyAsync(order);
        var ready = await max.WaitSentAsync(m => m.Text.Contains("готова"));
        // The notice goes to the subscribed user with a single button.
        Assert.Equal(555L, ready!.UserId);
        Assert.Equal(["Позвоните мне"], ready.Buttons);

        // Free text from the client gets a thank-you reply and is stored as a reply tied to that
        // client's name.
        max.Write(555, "Пётр", "Буду через час");
        Assert.NotNull(await max.WaitSentAsync(m => m.Text.StartsWith("Спасибо")));
        var reply = Assert.Single(await messages.RepliesAsync());
        Assert.Equal(("Буду через час", "Иванов Пётр"), (reply.Message.Text, reply.Client));
    }

    [Fact]
    public async Task BackupGoesToYandexDiskAndTheNewestIsFoundThere()
    {
        using var yandex = new YandexDisk.YandexDisk();
        await using var host = await TestHost.StartAsync(s => s
            .AddSingleton<ISecretProtector>(new AesSecretProtector())
            .AddSingleton(new YandexApp("id", "secret"))
            .AddSingleton(p => new YandexOAuth(new HttpClient(), p.GetRequiredService<YandexApp>(), p.GetRequiredService<IClock>(), yandex.Url))
            .AddSingleton(new YandexDiskClient(new HttpClient(), yandex.DiskApi)));
        var oauth = host.Get<YandexOAuth>();
        var cloud = host.Get<YandexBackupService>();

        var code = await oauth.RequestCodeAsync("Ресепшн");
        // Polling before the user allows the code returns null; after Allow, the poll returns the
        // token used to connect.
        Assert.Null(await oauth.PollAsync(code));
        yandex.Allow(code.UserCode);
        await cloud.ConnectAsync((await oauth.PollAsync(code))!);

        var made = await host.Get<BackupService>().CreateAsync(BackupKind.Manual);
        // The upload returns null on success, and the listing then shows one copy with the local
        // file's name and size, which the state records as the last file.
        Assert.Null(await cloud.UploadNewestAsync());
        var copy = Assert.Single(await cloud.CopiesAsync());
        Assert.Equal(Path.GetFileName(made.LocalPath), copy.Name);
        Assert.Equal(new FileInfo(made.LocalPath).Length, copy.Size);
        Assert.Equal(copy.Name, (await cloud.StateAsync()).LastFile);
    }

    [Fact]
    public async Task SupportQuestionGoesAndItsAnswerIsRead()
    {
        using var chat = new SupportChat.SupportChat();
        await using var host = await TestHost.StartAsync(s => s.AddSingleton(new SupportChatClient(new HttpClient(), chat.Url)));
        var support = host.Get<SupportChatService>();

        var asked = await support.SendAsync("Не печатается наряд", [new SupportImage("экран.png", "image/png", [1, 2, 3])]);
        var question = Assert.Single(chat.Messages);
        // The chat received one question with the same id and text and one attached file.
        Assert.Equal((asked.Id, "Не печатается наряд", 1), (question.Id, question.Text, question.Files));
        // CheckAsync counts unread answers: 0 before one is given, 1 after Answer, and 0 again
        // once LoadAsync has read the dialogue.
        Assert.Equal(0, await support.CheckAsync());

        chat.Answer(question.Install, "Проверьте принтер по умолчанию");
        Assert.Equal(1, await support.CheckAsync());
        var dialogue = await support.LoadAsync(0);
        Assert.Equal(["Не печатается наряд", "Проверьте принтер по умолчанию"], dialogue.Select(m => m.Text));
        Assert.Equal(0, await support.CheckAsync());
    }

    [Fact]
    public async Task ErrorReportIsScrubbedBeforeItLeaves()
    {
        using var server = new ErrorReports.ErrorReports();
        // The queue keeps reports in its own temporary folder until they are sent.
        var queue = new ErrorReportQueue(Directory.CreateTempSubdirectory("velvorix-errors-").FullName);
        var error = new InvalidOperationException(@"Host=db;Password=tajna1 не открыт C:\Users\ivanov\base.db и \\srv\share\x");
        queue.Add(ErrorReport.From(error, ErrorKinds.Ui, new ErrorContext("1.0.0", "", null, "sqlite"), DateTimeOffset.UtcNow));

        // SendAsync returns how many reports went out; the second call returns 0 because the queue
        // is empty.
        Assert.Equal(1, await queue.SendAsync(new ErrorReportSender(new HttpClient(), server.Url).SendAsync));
        var sent = Assert.Single(server.Received).ToJsonString();
        // The password, the user name and the server name from the message must all be missing
        // from the JSON that arrived.
        Assert.DoesNotContain("tajna1", sent);
        Assert.DoesNotContain("ivanov", sent);
        Assert.DoesNotContain("srv", sent);
        Assert.Equal(0, await queue.SendAsync(new ErrorReportSender(new HttpClient(), server.Url).SendAsync));
    }

    [Fact]
    public async Task UpdateFeedIsTakenOnlyWithItsSignature()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var site = Directory.CreateTempSubdirectory("velvorix-updates-").FullName;
        Directory.CreateDirectory(Path.Combine(site, "main"));
        // One full 2.0.0 asset in the release feed shape the update source reads.
        var feed = Encoding.UTF8.GetBytes("""{"Assets":[{"PackageId":"VelvoRix","Version":"2.0.0","Type":"Full","FileName":"VelvoRix-2.0.0-full.nupkg","SHA1":"00","Size":1}]}""");
        await File.WriteAllBytesAsync(Path.Combine(site, "main", UpdateSignature.FeedFile), feed);
        using var server = new UpdateSite.UpdateSite(site);
        // The test key's public PEM replaces the built-in update key, so signatures made with it
        // verify.
        UpdateKeys.Override = key.ExportSubjectPublicKeyInfoPem();
        try
        {
            var source = new WebUpdateSource(new HttpClient(), server.Url, "main");
            // With no signature file next to the feed, the feed is refused.
            var unsigned = await Assert.ThrowsAsync<ServiceException>(() => source.GetReleaseFeed(NullVelopackLogger.Instance, "VelvoRix", ""));
            Assert.Contains("нет подписи", unsigned.Message);

            var sig = Path.Combine(site, "main", UpdateSignature.FeedFile + UpdateSignature.Suffix);
            // The signature file is the feed name plus Suffix, holding base64 of a signature over
            // the exact feed bytes, so the feed is accepted and its version read.
            await File.WriteAllTextAsync(sig, Convert.ToBase64String(key.SignData(feed, HashAlgorithmName.SHA256)));
            Assert.Equal("2.0.0", (await source.GetReleaseFeed(NullVelopackLogger.Instance, "VelvoRix", "")).Assets.Single().Version.ToString());

            // A signature over the feed with one byte appended does not match the served bytes, so
            // the feed is refused.
            await File.WriteAllTextAsync(sig, Convert.ToBase64String(key.SignData([.. feed, 32], HashAlgorithmName.SHA256)));
            var forged = await Assert.ThrowsAsync<ServiceException>(() => source.GetReleaseFeed(NullVelopackLogger.Instance, "VelvoRix", ""));
            Assert.Contains("не сходится", forged.Message);
        }
        finally
        {
            UpdateKeys.Override = null;
        }
    }
}
