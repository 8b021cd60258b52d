/*
 * A call from the reception phone, matched by CallKey, optionally linked to a client and an
 * employee. Missed is computed rather than stored.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Звонок с телефона приёмки.</summary>
public class PhoneCall
{
    public int Id { get; set; }

    /// <summary>Ключ звонка, который присылает телефон.</summary>
    public string CallKey { get; set; } = "";

    public CallDirection Direction { get; set; }

    public int? ClientId { get; set; }
    public Client? Client { get; set; }

    public string Number { get; set; } = "";

    public string NumberKey { get; set; } = "";

    public DateTime StartedAt { get; set; }

    /// <summary>
    /// Feeds Missed: an incoming call is missed only after it has ended unanswered, so a call still
    /// ringing does not count.
    /// </summary>
    public bool Answered { get; set; }

    /// <summary>Длительность в секундах.</summary>
    public int DurationSeconds { get; set; }

    public bool Ended { get; set; }

    public int? EmployeeId { get; set; }
    public Employee? Employee { get; set; }

    public DateTime? HandledAt { get; set; }

    /// <summary>Исходящие не «пропущенные».</summary>
    [NotMapped] public bool Missed => Direction == CallDirection.Incoming && Ended && !Answered;
}
