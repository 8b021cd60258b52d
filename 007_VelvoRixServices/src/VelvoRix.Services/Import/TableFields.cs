/*
 * Lists what a spreadsheet column can be mapped to when clients or products are loaded. The
 * `Caption` attribute gives each value its display text, and `None` means the column is ignored.
 */
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Import;

/// <summary>Что в колонке таблицы клиентов. <see cref="None"/> — колонка не загружается.</summary>
public enum ClientField
{
    [Caption("— не загружать")] None,
    [Caption("Наименование / ФИО")] Name,
    [Caption("Полное наименование")] FullName,
    [Caption("Юр. / физ. лицо")] Kind,
    [Caption("ИНН")] Inn,
    [Caption("КПП")] Kpp,
    [Caption("Телефон")] Phone,
    [Caption("Email")] Email,
    [Caption("Адрес")] Address,
    [Caption("Комментарий")] Comment,
    [Caption("В комментарий с названием колонки")] Note,
}

/// <summary>Что в колонке таблицы товаров. <see cref="None"/> — колонка не загружается.</summary>
public enum ProductField
{
    [Caption("— не загружать")] None,
    [Caption("Артикул")] Article,
    /// <summary>
    /// When the article is empty, the product loader takes the article from this column instead.
    /// </summary>
    [Caption("Код")] Code,
    [Caption("Бренд")] Brand,
    [Caption("Наименование")] Name,
    [Caption("Единица измерения")] Unit,
    [Caption("Группа")] Group,
    [Caption("Цена продажи")] Price,
    [Caption("Остаток")] Quantity,
    [Caption("Закупочная цена")] Cost,
    /// <summary>
    /// Used only when no purchase cost is given and a positive quantity is present: the cost per
    /// unit becomes this sum divided by the quantity.
    /// </summary>
    [Caption("Сумма остатка")] Sum,
    [Caption("Комментарий")] Comment,
}
