/*
 * Records a client's wheel set left in storage: tyre description, wheel count and extras such as
 * bolts, caps and locks. It also holds the acceptance date, term end, price and shelf place. Two
 * work order ids are linked, one for storage payment and one for an overdue surcharge. Tires joins
 * brand and model for display.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

[Caption("Хранение шин")]
public class TireStorage : EntityBase, IHasTitle
{
   [Caption("Клиент")] public int ClientId { get; set; }
   public Client Client { get; set; } = null!;

   [Caption("Автомобиль")] public int? CarId { get; set; }
   public Car? Car { get; set; }

   [Caption("На дисках")] public bool OnRims { get; set; }

   [Caption("Бренд шин")] public string? TireBrand { get; set; }
   [Caption("Модель шин")] public string? TireModel { get; set; }
   [Caption("Диаметр")] public int Diameter { get; set; }
   [Caption("Сезон шин")] public TireSeason Season { get; set; }
   /// <summary>
   /// Defaults to 4, a full set; Size and Place default to empty strings rather than null.
   /// </summary>
   [Caption("Колёс")] public int WheelCount { get; set; } = 4;
   [Caption("Размер")] public string Size { get; set; } = "";
   [Caption("Протектор, мм")] public string? Tread { get; set; }
   [Caption("Дефекты")] public string? Defects { get; set; }

   [Caption("Болты / гайки")] public bool WithBolts { get; set; }
   [Caption("Колпаки")] public bool WithCaps { get; set; }
   [Caption("Секретки")] public bool WithLocks { get; set; }

   [Caption("Принято")] public DateTime AcceptedAt { get; set; }
   [Caption("Срок")] public DateTime Until { get; set; }
   [Caption("Месяцев")] public int? Months { get; set; }
   [Caption("Цена хранения")][Money] public long Price { get; set; }
   [Caption("Место")] public string Place { get; set; } = "";
   [Caption("Наряд оплаты")] public int? WorkOrderId { get; set; }
   [Caption("Выдано")] public DateTime? IssuedAt { get; set; }

   [Caption("Доплата за просрочку")][Money] public long? OverdueFee { get; set; }
   [Caption("Наряд доплаты")] public int? IssueOrderId { get; set; }
   [Caption("Комментарий")] public string? Comment { get; set; }

   [NotMapped] public string Title => $"Хранение шин № {Id}";
   [NotMapped] public string? Tires
   {
      get
      {
         // Blank or whitespace-only parts are dropped, so brand «X» with model «  » gives «X».
         var t = string.Join(" ", new[] { TireBrand, TireModel }.Where(x => !string.IsNullOrWhiteSpace(x)));
         // When both are missing the join is empty, and null is returned instead of an empty
         // string.
         return t.Length > 0 ? t : null;
      }
   }
}
