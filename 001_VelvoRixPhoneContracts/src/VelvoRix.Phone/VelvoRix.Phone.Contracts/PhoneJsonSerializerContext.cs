/*
 * Builds System.Text.Json serialization metadata at compile time for the phone contract DTOs, so
 * callers can pass PhoneJsonContext.Default or its typed members to JsonSerializer instead of
 * relying on runtime reflection. Metadata is generated for each listed type and for types
 * reachable through their properties. Each distinct declared shape needs its own entry, which is
 * why both IReadOnlyList and List of ClientListItemDto appear.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelvoRix.Phone.Contracts;

namespace VelvoRix.Phone.Contracts;

// Web defaults give camelCase names and case-insensitive reading, so a property OrderId travels as
// "orderId". Enums are written by member name rather than number, and null properties are omitted,
// so readers must treat a missing field as null.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web,
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(HelloDto))]
[JsonSerializable(typeof(PairRequest))]
[JsonSerializable(typeof(PairResponse))]
[JsonSerializable(typeof(SessionDto))]
[JsonSerializable(typeof(MaxQrDto))]
[JsonSerializable(typeof(ErrorDto))]
[JsonSerializable(typeof(AppVersionDto))]
[JsonSerializable(typeof(DayDto))]
[JsonSerializable(typeof(OrderListDto))]
[JsonSerializable(typeof(CallerCardDto))]
[JsonSerializable(typeof(OrderDto))]
[JsonSerializable(typeof(ClientDto))]
[JsonSerializable(typeof(IReadOnlyList<ClientListItemDto>))]
[JsonSerializable(typeof(List<ClientListItemDto>))]
[JsonSerializable(typeof(LinkMessage))]
[JsonSerializable(typeof(List<CallDto>))]
[JsonSerializable(typeof(AppointmentDto))]
[JsonSerializable(typeof(BookingDto))]
[JsonSerializable(typeof(AppointmentSaveDto))]
[JsonSerializable(typeof(VoiceTextDto))]
[JsonSerializable(typeof(VoiceBookingDto))]
[JsonSerializable(typeof(VoiceOrderRequestDto))]
[JsonSerializable(typeof(VoiceOrderDto))]
[JsonSerializable(typeof(ShiftNotesDto))]
// Приём RecordOrder и ответ.
[JsonSerializable(typeof(RecordOrderRequest))]
[JsonSerializable(typeof(RecordOrderDto))]
// Бэк-офис CRUD: карточка заказ-наряда, каталог, автомобили и владельцы.
[JsonSerializable(typeof(OrderSaveDto))]
[JsonSerializable(typeof(OrderFormDto))]
[JsonSerializable(typeof(WorkCatalogDto))]
[JsonSerializable(typeof(List<ProductPickDto>))]
[JsonSerializable(typeof(List<CarDto>))]
[JsonSerializable(typeof(CarDto))]
[JsonSerializable(typeof(ClientSaveDto))]
[JsonSerializable(typeof(List<PhoneOwnerDto>))]
[JsonSerializable(typeof(CarSaveDto))]
[JsonSerializable(typeof(List<CatalogMakeDto>))]
public sealed partial class PhoneJsonContext : JsonSerializerContext;
