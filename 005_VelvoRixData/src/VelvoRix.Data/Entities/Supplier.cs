/*
 * Supplier keeps contact details and API connection settings, and soft-deletes.
 * SupplierProductLink maps a supplier's article and brand keys onto a product in the program, one
 * row per supplier-product pair.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace VelvoRix.Data.Entities;

/// <summary>Поставщик запчастей.</summary>
[Caption("Поставщик")]
public class Supplier : SoftDeletableEntity, INamed, IHasTitle
{
    [Caption("Название")]
    public string Name { get; set; } = "";

    [Caption("ИНН")]
    public string? Inn { get; set; }

    [Caption("Телефон")]
    public string? Phone { get; set; }

    [Caption("Email")]
    public string? Email { get; set; }

    [Caption("Контактное лицо")]
    public string? ContactPerson { get; set; }

    [Caption("Примечание")]
    public string? Note { get; set; }

    [Caption("Загрузка заказов по API")]
    public SupplierApiKind ApiKind { get; set; }

    [Caption("Адрес API")]
    public string? ApiAddress { get; set; }

    [Caption("Логин API")]
    public string? ApiLogin { get; set; }

    /// <summary>
    /// Both secrets are marked AuditMasked, while TokenHash in PhoneDevice is AuditIgnore.
    /// </summary>
    [Caption("Ключ или пароль API")] [AuditMasked] public string? ApiSecret1 { get; set; }

    [Caption("Второй ключ API")] [AuditMasked] public string? ApiSecret2 { get; set; }

    [Caption("Доставка и оплата для заказа")]
    public string? ApiOrderOptions { get; set; }

    [NotMapped] public string Title => Name;
}

/// <summary>Позиция поставщика → товар в программе.</summary>
public class SupplierProductLink
{
    public int Id { get; set; }

    public int SupplierId { get; set; }
    public Supplier Supplier { get; set; } = null!;

    public int ProductId { get; set; }
    public Product Product { get; set; } = null!;

    /// <summary>
    /// These keys have the same names as Product.ArticleKey and Product.BrandKey, so a supplier
    /// position can be compared with a product by these two strings.
    /// </summary>
    public string ArticleKey { get; set; } = "";
    public string BrandKey { get; set; } = "";
}
