/*
 * Checks the language model on a temporary data folder prepared by TinyModels in three ways. The
 * first test gets an answer from the llama-server script and then reuses it once the model is
 * gone. The second starts a server that fails and checks that its error output reaches the caller.
 * The third uses a shared Postgres base, where one machine serves the questions that another
 * machine puts into the job table. Each test builds its own service provider and disposes it
 * through await using.
 */
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Data.Postgres;
using VelvoRix.Services;
using VelvoRix.Services.Ai;
using VelvoRix.Tests.Data;

namespace VelvoRix.Tests.Ai;

/// <summary>Вопрос языковой модели: здесь — через llama-server, с базой на сервере — через таблицу задач.</summary>
public sealed class LanguageModelTests
{
    /// <summary>
    /// The same Question object is asked twice in the first test. The schema allows one string
    /// field, name, which the reply must carry.
    /// </summary>
    private static readonly LlmTask Question = new("test", "name — фамилия клиента; сказано: «к нам едет Петров»",
        LlmTask.SchemaText(new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["name"] = new JsonObject { ["type"] = "string" } } }), 50);

    [Fact]
    public async Task AQuestionGoesToTheModelServerAndItsAnswerIsKept()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        TinyModels.InstallLanguage(dir);
        await using var services = await TinyModels.ServicesAsync(dir);
        var model = services.GetRequiredService<LanguageModelService>();

        // The reply is JSON shaped by the schema, so the name field is read from it directly.
        Assert.Equal("Петров", JsonNode.Parse(await model.AskAsync(Question))!["name"]!.GetValue<string>());

        // Модель убрали — тот же вопрос берёт сохранённый ответ.
        services.GetRequiredService<LlmHost>().Stop();
        // Stopping the host and deleting the .ok marker that InstallLanguage wrote leaves no
        // usable model, so the answer below must come from what was kept after the first call.
        File.Delete(Path.Combine(dir, "ai", AiCatalog.LanguageId + ".ok"));
        Assert.Contains("Петров", await model.AskAsync(Question));
    }

    [Fact]
    public async Task AServerThatDoesNotStartTellsWhy()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Instead of starting, the script prints to stderr and exits with 1. The test expects that
        // stderr text inside the ServiceException message.
        TinyModels.InstallLanguage(dir, "echo 'error: not enough memory' >&2; exit 1");
        await using var services = await TinyModels.ServicesAsync(dir);

        var ex = await Assert.ThrowsAsync<ServiceException>(() => services.GetRequiredService<LanguageModelService>().AskAsync(Question));
        Assert.Contains("not enough memory", ex.Message);
    }

    [PgFact]
    public async Task WithTheBaseOnAServerTheMachineOfTheModelAnswersTheOthers()
    {
        // A fresh database name per run keeps repeated or parallel runs apart on the shared
        // Postgres server.
        var server = $"{TestBase.PgServer};Database=velvorix_test_{Guid.NewGuid():N}";
        var options = new DbContextOptionsBuilder<AppDbContext>();
        options.UsePostgres(server);
        await using var cleanup = new TestBase(options.Options);
        var machineDir = Directory.CreateTempSubdirectory().FullName;
        TinyModels.InstallLanguage(machineDir);
        // Both providers use the same base under different PC names, and only the machine provider
        // has the model files installed.
        await using var machine = await TinyModels.ServicesAsync(machineDir, server, "СЕРВЕР");
        await using var desk = await TinyModels.ServicesAsync(Directory.CreateTempSubdirectory().FullName, server, "КАССА");
        // The machine claims the model before its serving loop starts. That loop then runs in the
        // background while desk asks.
        await machine.GetRequiredService<LanguageModelService>().SetThisMachineAsync(true);
        using var stop = new CancellationTokenSource();
        var serving = machine.GetRequiredService<LanguageModelService>().ServeAsync(stop.Token);

        var answer = await desk.GetRequiredService<LanguageModelService>().AskAsync(Question);
        // The loop is awaited only after cancellation, and the test expects it to finish without
        // an exception.
        await stop.CancelAsync();
        await serving;

        Assert.Contains("Петров", answer);
        await using var db = cleanup.Open();
        // Exactly one job row is expected, recording which PC asked and which one answered.
        var job = await db.AiJobs.SingleAsync();
        Assert.Equal(("КАССА", "СЕРВЕР"), (job.AskedBy, job.AnsweredBy));
    }
}
