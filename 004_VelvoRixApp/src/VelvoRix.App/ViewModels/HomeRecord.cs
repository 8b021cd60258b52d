using VelvoRix.App.Infrastructure;
using VelvoRix.Data.Entities;

namespace VelvoRix.App.ViewModels;

/// <summary>Строка списка записей на главном экране: запись, время, кто и что, прошла ли она и идёт ли сейчас.</summary>
public sealed record HomeRecord(Appointment Appointment, string Time, string Who, string Detail, bool IsPast, bool IsNow)
{
    /// <summary>Короткое имя поста записи.</summary>
    public string PostShort => UiRules.ShortPost(Appointment.Post?.Name);
}
