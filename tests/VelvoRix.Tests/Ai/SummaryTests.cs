/*
 * Tests the AI text services with the language-model script installed. They cover the morning
 * summary built from a day's appointment, and the breakdown of shift notes into items linked to
 * open orders. They also cover the number check that drops model sentences whose figures are not
 * in the facts. The last test calls the static SummaryTextService.Check directly and needs no
 * services.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Ai;

namespace VelvoRix.Tests.Ai;

/// <summary>Утренняя сводка: факты дня — модели, её предложения сверяются с фактами.</summary>
public sealed class SummaryTests
{
    [Fact]
    public async Task TheMorningSummaryIsWrittenFromTheFactsOfTheDay()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        TinyModels.InstallLanguage(dir);
        await using var services = await TinyModels.ServicesAsync(dir);
        await using (var db = await services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            var post = new Post { Name = "Пост 1" };
            db.Add(post);
            // Saved first so that post.Id is assigned before the appointment refers to it.
            await db.SaveChangesAsync();
            db.Add(new Appointment { PostId = post.Id, Start = DateTime.Today.AddHours(10), DurationMinutes = 60,
                ClientName = "Сидоров", CarText = "Лада Веста", Reason = "замена масла" });
            await db.SaveChangesAsync();
        }
        await services.GetRequiredService<AiPromptService>().SaveMorningPartsAsync(MorningPart.Record);
        var summary = services.GetRequiredService<SummaryTextService>();

        var morning = await summary.RewriteMorningAsync();

        // The expected sentence is built from the appointment: its start at today 10:00, the car
        // text, the client and the reason, in that order.
        Assert.Contains("Приедет сегодня: 10:00 — Лада Веста, Сидоров, замена масла.", morning!.Sentences);
        // The rewritten summary is stored for today, so a later MorningAsync returns the same
        // sentences.
        Assert.Equal(morning.Sentences, (await summary.MorningAsync())?.Sentences); // сохранена на сегодня
    }

    [Fact]
    public async Task ShiftNotesAreBrokenDownIntoItemsAndTheNamedCarIsMatchedToItsOpenOrder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        TinyModels.InstallLanguage(dir);
        await using var services = await TinyModels.ServicesAsync(dir);
        var order = new WorkOrder { Date = DateTime.Now, Client = new Client { Name = "Сидоров Сергей" }, Car = new Car { Make = "Лада", Model = "Гранта" } };
        var shift = new CashShift { Employee = new Employee { FullName = "Петров Пётр" }, CashAccount = new CashAccount { Name = "Наличные" },
            OpenedAt = DateTime.Now, Notes = "Ключи от Весты у мастера\nСидоров заберёт Гранту в 18" };
        await using (var db = await services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            db.AddRange(order, shift);
            await db.SaveChangesAsync();
        }

        var breakdown = await services.GetRequiredService<ShiftNotesService>().BreakDownAsync(shift.Id);

        // One item per note line. The Веста line matches no open order, so its OrderId is null.
        // The second line names the client's surname and the Гранта of the order.
        Assert.Equal([null, order.Id], breakdown!.Items.Select(i => i.OrderId));
    }

    [Fact]
    public void SentencesWithNumbersNotInTheFactsAreDropped()
    {
        SummaryFact[] facts = [new("Выручка", "12 000 ₽"), new("Не оплачено", "№ 45 Лада Веста, 3 000 ₽")];
        // Traced: «Выручка 12 000 ₽.» matches a fact, while 15 000 appears in no fact. In the
        // third sentence, 45 and 12 000 each occur in the facts but in different ones, and the
        // test still expects it dropped. The fourth sentence matches the unpaid fact, which leaves
        // two sentences kept and two dropped.
        const string answer = """{"sentences":["Выручка 12 000 ₽.","Выручка 15 000 ₽.","По № 45 долг 12 000 ₽.","По № 45 долг 3 000 ₽."]}""";

        var text = SummaryTextService.Check(answer, facts);

        Assert.Equal(["Выручка 12 000 ₽.", "По № 45 долг 3 000 ₽."], text.Sentences);
        Assert.Equal(2, text.Dropped);
        // A reply that is not JSON yields no sentences rather than an exception.
        Assert.Empty(SummaryTextService.Check("не JSON", facts).Sentences);
    }
}
