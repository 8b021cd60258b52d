using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

/// <summary>Source-generated JSON-контекст клиента — без reflection.</summary>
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
[JsonSerializable(typeof(System.Collections.Generic.IReadOnlyList<ClientListItemDto>))]
[JsonSerializable(typeof(System.Collections.Generic.List<ClientListItemDto>))]
[JsonSerializable(typeof(LinkMessage))]
[JsonSerializable(typeof(System.Collections.Generic.List<CallDto>))]
[JsonSerializable(typeof(AppointmentDto))]
[JsonSerializable(typeof(BookingDto))]
[JsonSerializable(typeof(AppointmentSaveDto))]
[JsonSerializable(typeof(VoiceTextDto))]
[JsonSerializable(typeof(VoiceBookingDto))]
[JsonSerializable(typeof(VoiceOrderRequestDto))]
[JsonSerializable(typeof(VoiceOrderDto))]
[JsonSerializable(typeof(ShiftNotesDto))]
[JsonSerializable(typeof(RecordOrderRequest))]
[JsonSerializable(typeof(RecordOrderDto))]
[JsonSerializable(typeof(OrderSaveDto))]
[JsonSerializable(typeof(OrderFormDto))]
[JsonSerializable(typeof(WorkCatalogDto))]
[JsonSerializable(typeof(System.Collections.Generic.List<ProductPickDto>))]
[JsonSerializable(typeof(System.Collections.Generic.List<CarDto>))]
[JsonSerializable(typeof(CarDto))]
[JsonSerializable(typeof(ClientSaveDto))]
[JsonSerializable(typeof(System.Collections.Generic.List<PhoneOwnerDto>))]
[JsonSerializable(typeof(CarSaveDto))]
[JsonSerializable(typeof(System.Collections.Generic.List<CatalogMakeDto>))]
[JsonSourceGenerationOptions(
    JsonSerializerDefaults.Web,
    UseStringEnumConverter = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
public sealed partial class PhoneJsonContext : JsonSerializerContext;
