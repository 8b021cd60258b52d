using System.Collections.Generic;
using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers
{
    /// Что отмечено заказать по одному товару.
    public sealed record OrderWish(
        Product Product,
        long Quantity);

    /// Одно поставщикское предложение над одной строкой.
    public sealed record OfferChoice(
        string Article,
        string Brand,
        SupplierOffer Offer);

    /// Строка сверки страницы «Плановая закупка»: закупаемый товар, его потребность по
    /// планам, его варианты и выбранный.
    public sealed record OfferRow(
        Product Product,
        long Quantity,
        IReadOnlyList<OfferChoice> Offers,
        OfferChoice Chosen);

    /// Одна строка счёта поставщика: закупаемый товар, выбранный вариант и пришедшая из
    /// сверки потребность.
    public sealed record PurchaseLine(
        Product Product,
        OfferChoice Choice,
        long Quantity);

    /// <summary>
    /// Outcome of a purchase: the order numbers, the receipt, whether it was posted, any warning
    /// and the path of the exchange log.
    /// </summary>
    public sealed record PurchaseResult(
        IReadOnlyList<string> Numbers,
        Receipt Receipt,
        bool Posted,
        string Warning,
        string LogPath);

    /// Заказ поставщику сказал неоднозначное: заказ у поставщика мог уже лечь.
    public sealed class SupplierOrderUnsureException : ServiceException
    {
        /// <summary>
        /// Thrown when the supplier's answer leaves open whether the order was placed, so repeating
        /// it could order twice.
        /// </summary>
        public SupplierOrderUnsureException(string message) : base(message)
        {
        }
    }
}
