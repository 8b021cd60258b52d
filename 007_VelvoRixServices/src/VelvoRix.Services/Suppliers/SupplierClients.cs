using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers;

/// <summary>Загрузка заказов с сайта поставщика: проверка связи и заказы с даты.</summary>
public interface ISupplierOrdersClient
{
    SupplierApiKind Kind { get; }

    /// <summary>Проверка связи: текст для человека; отказ — <see cref="ServiceException"/>.</summary>
    Task<string> TestAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel);

    Task<List<SupplierOrder>> OrdersAsync(SupplierApiSettings settings, DateTime since, SupplierApiLog log, CancellationToken cancel);
}

/// <summary>Заказ у поставщика из программы: списки кабинета, предложения по номеру, оформление.</summary>
public interface ISupplierOrderingClient
{
    SupplierApiKind Kind { get; }

    SupplierOrderingNeeds Needs { get; }

    Task<SupplierCheckoutLists> ListsAsync(SupplierApiSettings settings, SupplierApiLog log, CancellationToken cancel);

    Task<List<SupplierPart>> SearchAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        string article, string? brand, SupplierApiLog log, CancellationToken cancel);

    Task<SupplierCheckoutResult> CheckoutAsync(SupplierApiSettings settings, SupplierOrderOptions options,
        SupplierPaymentMethod payment, IReadOnlyList<SupplierCheckoutLine> lines, SupplierApiLog log, CancellationToken cancel);
}

/// <summary>Заказы по их номерам — для отслеживания, не перебирая все заказы с даты.</summary>
public interface ISupplierOrderTracking
{
    Task<List<SupplierOrder>> OrdersByNumbersAsync(SupplierApiSettings settings, IReadOnlyCollection<string> numbers,
        SupplierApiLog log, CancellationToken cancel);
}
