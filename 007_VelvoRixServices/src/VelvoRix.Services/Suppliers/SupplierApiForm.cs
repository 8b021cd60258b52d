using VelvoRix.Data.Entities;

namespace VelvoRix.Services.Suppliers;

/// <summary>Поля из формы API: тип подключения, адрес и доступы.</summary>
public sealed record SupplierApiForm(
    SupplierApiKind Kind,
    string Address,
    string Login,
    string NewSecret1,
    string NewSecret2);
