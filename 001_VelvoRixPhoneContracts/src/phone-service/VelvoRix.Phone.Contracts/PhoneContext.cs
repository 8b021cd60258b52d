using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

/// <summary>
/// Исходный контекст сериализации.
/// Сервис сериализует/десериализует через PhoneJsonContext.Default, чтобы не
/// зависеть от рефлексии в рантайме.
/// </summary>
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(HelloDto))]
[JsonSerializable(typeof(PairRequest))]
[JsonSerializable(typeof(PairResponse))]
[JsonSerializable(typeof(SessionDto))]
[JsonSerializable(typeof(MaxQrDto))]
[JsonSerializable(typeof(ErrorDto))]
[JsonSerializable(typeof(AppVersionDto))]
// Клиенты и автомобили.
[JsonSerializable(typeof(DayDto))]
[JsonSerializable(typeof(OrderListDto))]
[JsonSerializable(typeof(CallerCardDto))]
[JsonSerializable(typeof(OrderDto))]
[JsonSerializable(typeof(ClientDto))]
[JsonSerializable(typeof(IReadOnlyList<ClientListItemDto>))]
[JsonSerializable(typeof(List<ClientListItemDto>))]
[JsonSerializable(typeof(LinkMessage))]
// Звонки и запись.
[JsonSerializable(typeof(List<CallDto>))]
[JsonSerializable(typeof(AppointmentDto))]
[JsonSerializable(typeof(BookingDto))]
[JsonSerializable(typeof(AppointmentSaveDto))]
[JsonSerializable(typeof(VoiceTextDto))]
// Разбор голосового текста.
[JsonSerializable(typeof(VoiceBookingDto))]
// Разбор разговора целиком.
[JsonSerializable(typeof(VoiceOrderRequestDto))]
[JsonSerializable(typeof(VoiceOrderDto))]
[JsonSerializable(typeof(ShiftNotesDto))]
[JsonSerializable(typeof(RecordOrderRequest))]
[JsonSerializable(typeof(RecordOrderDto))]
// Заказ-наряд.
[JsonSerializable(typeof(OrderSaveDto))]
[JsonSerializable(typeof(OrderFormDto))]
[JsonSerializable(typeof(WorkCatalogDto))]
[JsonSerializable(typeof(List<ProductPickDto>))]
// Карточки клиентов и автомобилей.
[JsonSerializable(typeof(List<CarDto>))]
[JsonSerializable(typeof(CarDto))]
[JsonSerializable(typeof(ClientSaveDto))]
[JsonSerializable(typeof(List<PhoneOwnerDto>))]
[JsonSerializable(typeof(CarSaveDto))]
[JsonSerializable(typeof(List<CatalogMakeDto>))]
public sealed partial class PhoneJsonContext : JsonSerializerContext
{
}
