/*
 * Defines the immutable record shapes that the phone client and server exchange as JSON, and a
 * source-generated System.Text.Json context that holds serialization metadata for them. Records
 * are nested: DayDto carries AppointmentDto items, ClientDto carries CarDto items, and
 * OrderFormDto carries CallerCardDto entries that in turn hold ClientDto lists. Optional fields
 * are either constructor parameters with default values or init-only properties declared in a
 * record body. All of these types are meant to be read and written through PhoneJsonContext, so
 * the options declared on it govern how every shape appears on the wire.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

/// <summary>Ответ GET /api/phone/hello.</summary>
public sealed record HelloDto(string Product, string Version);

/// <summary>Тело POST /api/phone/pair.</summary>
public sealed record PairRequest(string Code);

/// <summary>Успешный ответ /api/phone/pair (200).</summary>
public sealed record PairResponse(string Token);

/// <summary>Ответ GET /api/phone/session (200).</summary>
public sealed record SessionDto(
    string OwnerEmployeeId,
    string OwnerFullName,
    string? BranchName,
    DateTime ExpiresAt);

/// <summary>Текст в QR (generate-link).</summary>
public sealed record MaxQrDto(string Text);

/// <summary>Тело ошибки.</summary>
public sealed record ErrorDto(string Error);

/// <summary>Метаданные сборки: установленная и актуальная версия.</summary>
public sealed record AppVersionDto(
    string InstalledVersion,
    string LatestVersion,
    bool UpdateAvailable);

/// <summary>Дневной экран телефона: часы работы и записи дня.</summary>
public sealed record DayDto(
    DateTime Date,
    bool IsWorking,
    string? Hours,
    IReadOnlyList<AppointmentDto> Appointments);

/// <summary>Список заказов дня.</summary>
public sealed record OrderListDto(IReadOnlyList<OrderDto> Orders);

/// <summary>Карточка владельца по телефону звонка.</summary>
public sealed record CallerCardDto(
    string PhoneDigits,
    bool Exact,
    IReadOnlyList<ClientDto> Clients);

/// <summary>Заказ-наряд дня.</summary>
public sealed record OrderDto(
    Guid OrderId,
    int Number,
    string ClientName,
    string CarText,
    string CarNumber,
    DateTime OpenedAt,
    bool IsClosed,
    DateTime? ClosedAt,
    string? Notes,
    string? Place = null)
{
    /// <summary>
    /// ClientType is set in an object initializer rather than through the constructor. It defaults
    /// to an empty string, so it is never null unless explicitly assigned. Because the context
    /// omits only nulls, the empty default is still written to the JSON.
    /// </summary>
    public string ClientType { get; init; } = "";

    /// <summary>
    /// When incoming JSON has no isChecklist member, deserialization leaves this default in place.
    /// An order read from such a payload therefore counts as a checklist, not as false.
    /// </summary>
    public bool IsChecklist { get; init; } = true;

    /// <summary>
    /// TaskMatch stays null unless it is assigned. Under the context's WhenWritingNull setting, a
    /// null match leaves the taskMatch member out of the output entirely, so readers must treat a
    /// missing member as null.
    /// </summary>
    public OrderTaskMatchDto? TaskMatch { get; init; }
}

/// <summary>Карточка клиента (с авто).</summary>
public sealed record ClientDto(
    Guid ClientId,
    string Name,
    string PhoneNumbers,
    string? LegalAddress,
    string RecordStatus,
    string? LastVisitText,
    IReadOnlyList<CarDto> Cars,
    PurchaseCountsDto? PurchaseCounts = null,
    string? DetailsMessage = null,
    string? OrdersQueryId = null,
    string? Token = null);

/// <summary>Элемент списка клиентов.</summary>
public sealed record ClientListItemDto(
    Guid Id,
    string Name,
    string PhoneNumbers,
    string RecordStatus);

/// <summary>Одно соединение звонка.</summary>
public sealed record CallDto(
    string Id,
    string Direction,
    string PhoneDigits,
    Guid? ProfileId,
    DateTime StartedAt,
    int DurationSec,
    string Number,
    bool HasRecord,
    int? LineNumber = null,
    string? BranchId = null);

/// <summary>Запрос на набор номера.</summary>
public sealed record DialDto(
    string Id,
    string Number,
    string? Name);

/// <summary>Результат набора номера.</summary>
public sealed record DialResultDto(
    string Id,
    bool Ok,
    string? Error)
{
    /// <summary>
    /// Note lives in the record body rather than the positional list, so callers set it with a
    /// with-expression or an object initializer. When it is null, the member is left out of the
    /// serialized result.
    /// </summary>
    public string? Note { get; init; }
}

/// <summary>Запись предзаписи дня.</summary>
public sealed record AppointmentDto(
    string Id,
    int Number,
    string WorkName,
    Guid? ClientProfileId,
    string Source,
    string? Notes,
    bool? IsRegistered = null);

/// <summary>Тело PUT /api/phone/appointments/{id}.</summary>
public sealed record AppointmentSaveDto(
    string WorkName,
    string Source,
    string? Notes,
    string? WorkGuid,
    string? WorkUids = null,
    bool AllowChoice = false);

/// <summary>Запись, распознанная из речи оператора.</summary>
public sealed record VoiceBookingDto(
    DateTime? When,
    string? Work,
    string? Note,
    string? Source);

/// <summary>Результат разбора речи оператора.</summary>
public sealed record VoiceOrderDto(
    string Kind,
    VoiceBookingDto? Booking,
    string UserReply,
    string? MaxText);

/// <summary>Журнал смен: заметки за период и список сотрудников.</summary>
public sealed record ShiftNotesDto(
    IReadOnlyList<ShiftNoteDto> Notes,
    IReadOnlyList<ShiftEmployeeDto> Employees);

/// <summary>Тело POST /api/phone/record-order.</summary>
public sealed record RecordOrderRequest(
    Guid SourceOrderId,
    bool FullOrder,
    bool ConfirmDirty);

/// <summary>Результат записи заказа.</summary>
public sealed record RecordOrderDto(
    bool Ok,
    string? Error = null,
    string? BusinessMessageUid = null,
    string? Browser = null,
    bool FollowUp = false,
    ClaimOutcomeDto? Claim = null);

/// <summary>Длительности работы из справочника.</summary>
public sealed record WorkCatalogDto(
    string Id,
    int? DefaultSec,
    int? PresetSec);

/// <summary>Выбранный матч задачи с длительностью.</summary>
public sealed record OrderTaskMatchDto(
    string ListUid,
    string ListName,
    int DurationMinutes);

/// <summary>
/// Save payload for an order: Accepted and IsChecklist flags, the model and group identifiers, and
/// the picked products. TaskListUid and WorkGuid default to null, so callers may leave them out.
/// When they are null they are also dropped from the written JSON.
/// </summary>
public sealed record OrderSaveDto(
    bool Accepted,
    bool IsChecklist,
    string ModelUid,
    IReadOnlyList<ProductPickDto> Products,
    string GroupUid,
    string? TaskListUid = null,
    string? WorkGuid = null);

/// <summary>Шапка заказа.</summary>
public sealed record OrderFormDto(
    Guid OrderId,
    int Number,
    string CloseGuid,
    string ManagerGuid,
    IReadOnlyList<CallerCardDto> Callers,
    CarDto? Car);

/// <summary>Данные нового клиента: физлицо или ИП.</summary>
public sealed record ClientSaveDto(
    bool Individual,
    string DisplayName,
    string Phone,
    string? Email,
    string? Address,
    string? Passport,
    string? Birthday);

/// <summary>Данные машины.</summary>
public sealed record CarSaveDto(
    string Number,
    int MakeId,
    int ModelId,
    int MakeYear,
    string VinCode,
    string FrameCode,
    string Color);

// Web defaults give camelCase member names and case-insensitive property matching on read.
// UseStringEnumConverter writes enum values by name instead of by number, and WhenWritingNull
// drops null members from the output. Each JsonSerializable attribute makes the generator emit
// metadata for that exact type, plus the types reachable through its properties. List<T> and
// IReadOnlyList<T> of the same item are registered separately because each declared shape needs
// its own entry. A type passed to this context that has no generated metadata cannot be serialized
// through it.
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web, UseStringEnumConverter = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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
[JsonSerializable(typeof(RecordOrderRequest))]
[JsonSerializable(typeof(RecordOrderDto))]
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
public sealed partial class PhoneJsonContext : JsonSerializerContext
{
}
