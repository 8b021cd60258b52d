using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers;

/// <summary>Результат проверки файлов накладных поставщика.</summary>
public sealed record SupplierInvoiceFiles(
    IReadOnlyList<SupplierInvoice> Invoices,
    IReadOnlyList<string> Errors);
