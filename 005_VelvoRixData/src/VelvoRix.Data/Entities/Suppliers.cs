/*
 * Enumerations for money paid to and refunded by suppliers, and for which supplier ordering API,
 * if any, is connected.
 */
using System.ComponentModel.DataAnnotations;

namespace VelvoRix.Data.Entities;

/// <summary>Чем отдавали деньги — из кассы или безналом.</summary>
public enum SupplierPaymentMethod
{
   [Caption("Наличные из кассы")] Cash,
   [Caption("Безнал")] Cashless,
}

public enum SupplierRefundMethod
{
   [Caption("Наличными в кассу")] Cash,
   [Caption("Остались на счету у поставщика")] OnAccount,
}

/// <summary>
/// None is 0 and the default, meaning no API is linked. Members are numbered in declaration order,
/// so inserting one mid-list renumbers the rest.
/// </summary>
public enum SupplierApiKind
{
   [Caption("Нет")] None,
   [Caption("Росско")] Rossko,
   [Caption("АвтоЕвро")] AutoEuro,
   [Caption("Армтек")] Armtek,
   [Caption("Автотрейд")] Autotrade,
   [Caption("Форум-Авто")] ForumAuto,
   [Caption("Шате-М")] ShateM,
   [Caption("Автопитер")] Autopiter,
   [Caption("Иксора")] Ixora,
   [Caption("4tochki (шины и диски)")] FourTochki,
   [Caption("Авторусь")] Autorus,
   [Caption("STparts")] Stparts,
   [Caption("МоТехС")] Motexc,
   [Caption("Другой поставщик на ABCP")] Abcp,
}
