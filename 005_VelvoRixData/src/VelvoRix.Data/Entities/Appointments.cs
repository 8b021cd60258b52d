/*
 * An Appointment is a booked slot on a post, given by a start time and a length in minutes. The
 * client and car are either linked by id or written down as name, phone, car text and reason. It
 * can also carry an executor, a work order id and a cancel flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

[Caption("Запись")]
public class Appointment : EntityBase, IHasTitle
{
   [Caption("Пост")] public int PostId { get; set; }
   public Post Post { get; set; } = null!;

   [Caption("Начало")] public DateTime Start { get; set; }
   [Caption("Длительность, мин")] public int DurationMinutes { get; set; }

   [Caption("Клиент")] public int? ClientId { get; set; }
   public Client? Client { get; set; }
   [Caption("Автомобиль")] public int? CarId { get; set; }
   public Car? Car { get; set; }

   /// <summary>Если клиент не из базы — телефон и причина обращения.</summary>
   [Caption("Клиент (со слов)")] public string? ClientName { get; set; }
   [Caption("Телефон")] public string? Phone { get; set; }
   [Caption("Автомобиль (со слов)")] public string? CarText { get; set; }
   [Caption("Причина обращения")] public string? Reason { get; set; }

   [Caption("Исполнитель")] public int? EmployeeId { get; set; }
   public Employee? Employee { get; set; }
   [Caption("Наряд")] public int? WorkOrderId { get; set; }
   [Caption("Отменена")] public bool IsCanceled { get; set; }

   /// <summary>
   /// Computed and not stored: a Start of 10:00 with DurationMinutes 90 gives an End of 11:30.
   /// </summary>
   [NotMapped] public DateTime End => Start.AddMinutes(DurationMinutes);
   [NotMapped] public string Title => $"Запись {Start:dd.MM.yyyy HH:mm}";
}
