using VelvoRix.Services.Ai;

namespace VelvoRix.Tests.Ai;

/// <summary>Дата и время, сказанные по-русски; «сейчас» — среда, 13 мая 2026.</summary>
public sealed class SpokenDateTests
{
    [Theory]
    [InlineData("на завтра на десять", "2026-05-14", "10:00")]
    [InlineData("послезавтра в 15:30", "2026-05-15", "15:30")]
    [InlineData("сегодня к семи", "2026-05-13", "19:00")]          // без «утра» семь на сервисе — вечер
    [InlineData("в семь утра через неделю", "2026-05-20", "07:00")]
    [InlineData("в полвторого", null, "13:30")]
    [InlineData("в среду в девять тридцать", "2026-05-20", "09:30")] // сегодняшний день недели — следующий
    [InlineData("в пятницу", "2026-05-15", null)]
    [InlineData("2 мая в 11", "2027-05-02", "11:00")]               // прошедшее число — в будущем году
    [InlineData("третьего июня", "2026-06-03", null)]
    [InlineData("20.05 на 12", "2026-05-20", "12:00")]
    [InlineData("в 9.05", null, "09:05")]                           // «в» с точкой — время, не 9 мая
    [InlineData("через 3 дня", "2026-05-16", null)]
    [InlineData("пробег 120 км, в 300 км", null, null)]
    public void FindsTheDayAndTheHourSaid(string said, string? day, string? time)
    {
        // Every expected row is relative to this instant, Wednesday 13 May 2026 at 08:00; moving
        // it changes them all.
        var (d, t) = SpokenDate.Find(said, new DateTime(2026, 5, 13, 8, 0, 0));

        // A null expected day means the phrase names only a time, or nothing at all.
        Assert.Equal(day is null ? null : DateTime.Parse(day), d);
        Assert.Equal(time is null ? null : TimeSpan.Parse(time), t);
    }
}
