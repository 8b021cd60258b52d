/*
 * Declares the entities for clients, their cars and which client owned which car over time. Client
 * and Car inherit soft deletion from SoftDeletableEntity. CarOwnership derives from EntityBase
 * directly and has no IsDeleted flag. Each CarOwnership row ties one Car to one Client through the
 * required CarId and ClientId, and Car.Ownerships collects those rows for a car. Every class
 * exposes a computed, unmapped Title built from its own fields.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Клиент автосервиса.</summary>
[Caption("Клиент")]
public class Client : SoftDeletableEntity, IHasTitle
{
    /// <summary>Имя или название.</summary>
    [Caption("Имя / название")]
    public string Name { get; set; } = "";
    [Caption("Тип")]
    public ClientType Type { get; set; }
    [Caption("Телефон")]
    public string? Phone { get; set; }
    [Caption("Доп. телефон")]
    public string? Phone2 { get; set; }
    [Caption("Email")]
    public string? Email { get; set; }
    [Caption("ИНН")]
    public string? Inn { get; set; }
    [Caption("КПП")]
    public string? Kpp { get; set; }
    [Caption("Адрес")]
    public string? Address { get; set; }
    [Caption("Комментарий")]
    public string? Comment { get; set; }
    [Caption("Закрывающие документы")]
    public ClosingDocs ClosingDocs { get; set; }
    [AuditIgnore] public string? ExternalId { get; set; }
    /// <summary>ID клиента в МАКС.</summary>
    [AuditIgnore] public long? MaxUserId { get; set; }
    /// <summary>Когда клиент подписался в МАКС.</summary>
    [Caption("Подписан в МАКС")] public DateTime? MaxSubscribedAt { get; set; }

    /// <summary>Всё по клиенту одной строкой для поиска.</summary>
    [AuditIgnore] public string SearchText { get; set; } = "";

    /// <summary>
    /// Unmapped, so no column backs it; it returns Name unchanged, so a client with an empty Name
    /// has an empty Title.
    /// </summary>
    [NotMapped] public string Title => Name;
}

/// <summary>Автомобиль.</summary>
[Caption("Автомобиль")]
public class Car : SoftDeletableEntity, IHasTitle
{
    [Caption("Марка")]
    public string Make { get; set; } = "";
    [Caption("Модель")]
    public string? Model { get; set; }
    [Caption("Год")]
    public int? Year { get; set; }
    [Caption("Госномер")]
    public string? PlateNumber { get; set; }
    [Caption("VIN / номер кузова")]
    public string? Vin { get; set; }
    [Caption("Цвет")]
    public string? Color { get; set; }
    [Caption("Двигатель")]
    public string? Engine { get; set; }
    [Caption("Комментарий")]
    public string? Comment { get; set; }
    /// <summary>Госномер без регистра и пробелов.</summary>
    [AuditIgnore] public string? PlateKey { get; set; }
    [AuditIgnore] public string? VinKey { get; set; }
    [AuditIgnore] public string? ExternalId { get; set; }

    /// <summary>Всё по машине одной строкой для поиска.</summary>
    [AuditIgnore] public string SearchText { get; set; } = "";

    /// <summary>
    /// Joins Make, Model and PlateNumber with single spaces and drops any that are null, empty or
    /// whitespace. Make "M", Model "  " and PlateNumber "P7" give "M P7", and a car with all three
    /// blank gives an empty string.
    /// </summary>
    [NotMapped]
    public string Title => string.Join(" ", new[] { Make, Model, PlateNumber }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Starts as an empty list rather than null, so code can add to it or loop over it before
    /// anything is loaded.
    /// </summary>
    public List<CarOwnership> Ownerships { get; set; } = new();
}

/// <summary>Чья машина и когда.</summary>
[Caption("Владелец автомобиля")]
public class CarOwnership : EntityBase, IHasTitle
{
    [Caption("Автомобиль")]
    public int CarId { get; set; }
    public Car? Car { get; set; }
    [Caption("Клиент")]
    public int ClientId { get; set; }
    public Client? Client { get; set; }
    /// <summary>С какого времени машина у клиента.</summary>
    [Caption("С")] public DateTime From { get; set; }
    /// <summary>null — машина у клиента сейчас.</summary>
    [Caption("По")] public DateTime? To { get; set; }

    /// <summary>
    /// Falls back to the car id when the Car navigation is not loaded: CarId 42 with Car null gives
    /// "Автомобиль № 42".
    /// </summary>
    [NotMapped]
    public string Title => Car?.Title ?? $"Автомобиль № {CarId}";
}
