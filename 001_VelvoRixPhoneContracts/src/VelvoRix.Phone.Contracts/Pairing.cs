namespace VelvoRix.Phone.Contracts;

/// <summary>Ответ GET /api/phone/hello: что за программа на ПК и её версия.</summary>
public sealed record HelloDto(string Product, string Version);

/// <summary>Тело POST /api/phone/pair: код из QR привязки и имя телефона.</summary>
public sealed record PairRequest(string Code, string DeviceName);

/// <summary>Ответ POST /api/phone/pair: токен телефона, ПК выдаёт его один раз.</summary>
public sealed record PairResponse(string Token);

/// <summary>Кто вошёл в программу на этом ПК; никто — оба поля null.</summary>
public sealed record SessionDto(int? EmployeeId, string? EmployeeName);
