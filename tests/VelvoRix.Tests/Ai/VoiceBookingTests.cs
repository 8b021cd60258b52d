/*
 * Checks that a spoken phrase turns into a draft booking through VoiceBookingService, once with a
 * language model installed in a temporary folder and once without one. The test seeds two clients
 * and one car owned by the first client, parses the phrase, and then checks the day, time, client,
 * car and reason against that seed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using VelvoRix.Services.Ai;

namespace VelvoRix.Tests.Ai;

/// <summary>Запись голосом: слова — модели, её ответ — в черновик записи с найденным в базе клиентом.</summary>
public sealed class VoiceBookingTests
{
    /// <summary>
    /// The phrase names a surname, tomorrow at ten and the job; every expected value below is
    /// derived from these words and the seeded rows.
    /// </summary>
    private const string Said = "запишите Иванова на завтра на десять, замена масла";

    [Theory, InlineData(true), InlineData(false)]
    public async Task SpokenWordsBecomeABookingForTheClientInTheBase(bool model)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Only the true case installs the model, so the false case runs the parser with no model
        // in the data folder.
        if (model) TinyModels.InstallLanguage(dir);
        await using var services = await TinyModels.ServicesAsync(dir);
        int clientId, carId;
        await using (var db = await services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
        {
            var client = new Client { Name = "Иванов Иван Петрович" };
            var car = new Car { Make = "Lada", Model = "Vesta" };
            db.AddRange(client, new Client { Name = "Петров Пётр" }, car);
            await db.SaveChangesAsync();
            // The ownership is saved after the first SaveChanges because it needs the ids
            // generated for the client and the car; a start a year back makes it current today.
            db.Add(new CarOwnership { CarId = car.Id, ClientId = client.Id, From = DateTime.Today.AddYears(-1) });
            await db.SaveChangesAsync();
            (clientId, carId) = (client.Id, car.Id);
        }

        var booking = await services.GetRequiredService<VoiceBookingService>().ParseAsync(Said);

        // Day and time are expected in both cases: "tomorrow" gives today plus one day, and "ten"
        // gives 10:00.
        Assert.Equal((DateTime.Today.AddDays(1), TimeSpan.FromHours(10)), (booking.Day, booking.Time));
        Assert.Equal(model, booking.ByModel);
        // Без модели имени из слов не достать: клиент не угадывается, слова целиком — причина.
        Assert.Equal(model ? clientId : null, booking.ClientId);
        // The expected car is the only one seeded, linked to the expected client by the ownership
        // row.
        Assert.Equal(model ? carId : null, booking.CarId);
        // The reason is the whole phrase in both cases.
        Assert.Equal(Said, booking.Reason);
    }
}
