/*
 * Describes a supplier's reply for one sent checkout position, decides which checkout line it
 * answers, and declares an optional capability to cancel a position on a supplier order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelvoRix.Data;

namespace VelvoRix.Services.Suppliers
{
    /// Одна строка ответа поставщика по отправленной позиции.
    public sealed record SupplierCheckoutItem(
        string Article,
        string Brand,
        string StockId,
        long? Quantity,
        long? Price,
        string Message)
    {
        public const string NoAnswer = "ответ поставщика не пришёл, неизвестно, принята ли — проверьте его кабинет, прежде чем заказывать снова";
        public const string NotSent = "не отправлялась — связь оборвалась раньше";

        /// <summary>
        /// Articles must match after stripping and normalizing both sides; a blank Brand or StockId
        /// in the reply matches any line. StockId is trimmed on the reply side only and compared
        /// ignoring case.
        /// </summary>
        public bool Is(SupplierCheckoutLine line) =>
            SearchNormalizer.Key(SupplierParsing.PlainArticle(Article)) == SearchNormalizer.Key(SupplierParsing.PlainArticle(line.Article))
            && (string.IsNullOrWhiteSpace(Brand) || SearchNormalizer.Key(Brand) == SearchNormalizer.Key(line.Brand))
            && (string.IsNullOrWhiteSpace(StockId) || string.Equals(StockId.Trim(), line.StockId, StringComparison.OrdinalIgnoreCase));
    }

    /// Необязательная способность снять позицию с заказа поставщика.
    public interface ISupplierOrderCancel
    {
        Task<string> CancelPositionAsync(SupplierApiSettings settings, SupplierOrderOptions options, string orderNumber, string article, string brand, SupplierApiLog log, CancellationToken cancel);

        /// <summary>
        /// This default body means implementers that don't override it report false.
        /// </summary>
        public bool AsksToCancel => false;
    }
}
