/*
 * Declares the JSON contracts the phone app exchanges with the monitor's /api/phone endpoints:
 * pairing and session, day and order lists, full orders and their edit forms, clients, cars,
 * calls, bookings and voice-driven entries. Nearly all types are positional records, so each JSON
 * property binds by name to a constructor parameter. PhoneJsonContext source-generates serializers
 * for the registered types, so callers that pass it read and write these shapes without runtime
 * reflection.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

// ---- Auth / pairing -------------------------------------------------------

/// <summary>Monitor's answer to <c>GET /api/phone/hello</c> — used on first pair to verify a Code there.</summary>
public sealed record HelloDto(
    string Shop,
    string Monitor,
    string Api);

/// <summary>POST /api/phone/pair request.</summary>
public sealed record PairRequest(
    string Code,
    string DeviceName,
    string DeviceModel,
    string AppVersion,
    string? Fingerprint,         // Stable per-install id (ANDROID_ID); omitted when unavailable.
    string? SignatureFingerprint, // SHA-256 (64 lower-hex) of the APK's current signing cert — pinned on first pair.
    string? DeviceToken);        // Shared key from a scanned code; null for a typed short code.

/// <summary>Pair response. Token is the secret to store; the rest is seeded into the shift.</summary>
public sealed record PairResponse(
    string Token,
    string SessionId,
    string Shop,
    string Monitor,
    string Api);

/// <summary>
/// Holds the same SessionId, Shop and Api fields as PairResponse, but has no Token or Monitor.
/// </summary>
public sealed record SessionDto(
    string SessionId,
    string Shop,
    string Api);

/// <summary>
/// Code is nullable, and because PhoneJsonContext writes with WhenWritingNull, a null Code is left
/// out of the JSON rather than written as null.
/// </summary>
public sealed record MaxQrDto(
    string Png,
    string? Code);

public sealed record ErrorDto(
    string Error,
    string Message);

public sealed record AppVersionDto(
    string Version,
    string Url,
    bool Current);

/// <summary>
/// Holiday is a DateOnly, which System.Text.Json writes as an ISO yyyy-MM-dd string, while Day
/// stays plain text.
/// </summary>
public sealed record DayDto(
    string Day,
    int Ord,
    string? Note,
    DateOnly? Holiday,
    int OrdersToday);

/// <summary>
/// Money fields are long values, and WorkCount, PartCount and PhotoCount give sizes where OrderDto
/// carries the lists themselves. The fields after the marker comment may be absent from a payload;
/// when reading, a missing nullable becomes null, and a missing OrderState or int becomes its
/// default (Estimate, 0).
/// </summary>
public sealed record OrderListDto(
    int Id,
    DateTime Date,
    OrderState Status,
    int ClientId,
    string Client,
    string? Phone,
    string Car,
    string? Plate,
    string? Vin,
    int? Mileage,
    string? Master,
    string Complaint,
    string? Recommendations,
    long WorksTotal,
    long PartsTotal,
    long Discount,
    long Total,
    long Paid,
    int WorkCount,
    int PartCount,
    int PhotoCount,
    int Sent,
    string DisplayNumber,
    string? MaxUserId,
    string? MaxUserName,
    string Badges,
    long SortKey,
    // ---- split fields (additive; optional when reading) -----
    string? Gov,
    string? Body,
    string? Color,
    int? Year,
    double? Engine,
    OrderState AnsweredStatus,
    int Segment);

// With Web defaults, property names are camelCase on write and matched case-insensitively on read;
// enums are written as member names rather than numbers; null members are omitted when writing.
// Pass PhoneJsonContext.Default, or a JsonTypeInfo taken from it, to JsonSerializer for a type
// listed here. Both List and IReadOnlyList of ClientListItemDto are registered, so either declared
// type has metadata.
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
public sealed partial class PhoneJsonContext : JsonSerializerContext;

/// <summary>
/// Its first eighteen fields match OrderListDto's header fields one for one, while lines, payments
/// and photos arrive as full lists. Version has a counterpart of the same name in OrderSaveDto, and
/// Editable and CanRemoveLines are flags the client can check before offering edits.
/// </summary>
public sealed record OrderDto(
    int Id,
    DateTime Date,
    OrderState Status,
    int ClientId,
    string Client,
    string? Phone,
    string Car,
    string? Plate,
    string? Vin,
    int? Mileage,
    string? Master,
    string Complaint,
    string? Recommendations,
    long WorksTotal,
    long PartsTotal,
    long Discount,
    long Total,
    long Paid,
    /// <summary>Polished-print lines. Empty for mobile-only orders until saved once in browser.</summary>
    IReadOnlyList<WorkLineDto> Works,
    IReadOnlyList<PartLineDto> Parts,
    /// <summary>Payments, oldest first. Balance due = Total - sum(Amounts).</summary>
    IReadOnlyList<PaymentDto> Payments,
    int Version,
    int? CarId,           // Null when the client has no saved cars.
    DiscountsDto Discounts,
    bool Editable,
    bool CanRemoveLines,  // True while Estimate/Build.
    IReadOnlyList<PhotoDto> Photos);

public sealed record ClientDto(int Id, string Name, string? Phone, string? Notes);

public sealed record LinkMessage(string? Id, string? WhatsappId, string? Link, string? Title);

public sealed record CallDto(int Id, DateTime Start, long? Duration, string? RingDuration, string? Result, string? Caller);

public sealed record AppointmentDto(int Id, DateTime Day, string? Time, int ClientId, string Client, string? Car, string Service, AppointmentState Status, string? Note, int? TorgCarId);

public sealed record ClientListItemDto(
    int Id,
    string Name,
    string? Phone,
    int OrderCount,
    DateTime? LastOrderDate);


/// <summary>Editable slice of <see cref="AppointmentDto"/>.</summary>
public sealed record BookingDto(
    DateTime Day,
    string? Time,
    int ClientId,
    string Client,
    string? Car,
    string Service,
    AppointmentState Status,
    string? Note);

/// <summary>
/// Unlike AppointmentDto, Id is nullable here, and the client is referenced only by ClientId, with
/// no client name, car or status.
/// </summary>
public sealed record AppointmentSaveDto(
    int? Id,
    DateTime Day,
    string? Time,
    int ClientId,
    string Service,
    string? Note);

public sealed record VoiceTextDto(string Text);

/// <summary>
/// Being a positional record struct, its X, Y, W and H properties are settable and the value is
/// copied on assignment; PhotoDto and PhotoMetaDto carry it as an optional Crop.
/// </summary>
public record struct WireRect(double X, double Y, double W, double H);
public sealed record PhotoDto(int Id, string Name, string Mime, DateTime At, int? PostId, long Size, WireRect? Crop);

/// <summary>
/// ServiceId, ComplaintId and MasterId default to null, so code constructing the record may leave
/// them out; Date and Year are strings here, not parsed dates or numbers.
/// </summary>
public sealed record VoiceBookingDto(
    string? Phone,
    string? PlateGov,
    string? Plate,
    string? Car,
    string? Make,
    string? Year,
    string? Vin,
    string Date,
    string? Time,
    string? Duration,
    string Service,
    string ServiceNorm,
    string Complaint,
    string ComplaintNorm,
    string Master,
    int? ServiceId = null,
    int? ComplaintId = null,
    int? MasterId = null);

/// <summary>Мобильная запись визита из голоса: сервер сопоставляет клиента по телефону и машину по гос. номеру.</summary>
public sealed record VoiceOrderRequestDto(
    string? DeviceToken,
    string Phone,
    string? PlateGov,
    string? Plate,
    string? Make,
    string? Model,
    string? Year,
    string? Vin,
    string Date,
    string? Time,
    string Service,
    string? ServiceNorm,
    string Complaint,
    string? ComplaintNorm,
    string Master,
    int? ServiceId = null,
    int? ComplaintId = null,
    int? MasterId = null);

/// <summary>
/// CarId is nullable, so a result may carry no car record, and CreatedClient and CreatedCar are
/// separate flags for the client and the car.
/// </summary>
public sealed record VoiceOrderDto(int Id, int ClientId, string Client, string? Phone, int? CarId, string Car, string? Plate, string? Vin, int? Mileage, bool CreatedClient, bool CreatedCar);

/// <summary>
/// Holds the same seven fields as PhotoDto in a different order; because JSON binds by name, the
/// order makes no difference on the wire.
/// </summary>
public sealed record PhotoMetaDto(int Id, long Size, int? PostId, string Name, string Mime, DateTime At, WireRect? Crop);

/// <summary>
/// State defaults to null and, when null, is dropped from the written JSON.
/// </summary>
public sealed record ShiftNotesDto(
    string Text,
    string? State = null);

/// <summary>
/// All three fields are nullable, and any left null is omitted from the JSON that PhoneJsonContext
/// writes.
/// </summary>
public sealed record RecordOrderRequest(
    bool? Inday,
    string? RefusalReason,
    string? RescheduleNote);

/// <summary>
/// ordinalq and day are already lowercase, so camelCase leaves them unchanged and their JSON names
/// match the parameters. Status is a plain int and ClosingKind a string here rather than the enums,
/// so the string enum converter does not apply to them.
/// </summary>
public sealed record RecordOrderDto(
    int? ordinalq,
    DateOnly? day,
    int? currentOrdinal,
    int? totalOrdinals,
    int? Status,
    string? ClosingKind,
    string? RefusalReason,
    string? RescheduleNote);

/// <summary>
/// Client and car are referenced by id only, and lines are sent in full as Works and Parts.
/// DiscountWorkRub, DiscountPartRub and OrderNote have defaults, so code constructing the record
/// may omit them.
/// </summary>
public sealed record OrderSaveDto(
    int Id,
    int? ClientId,
    int? CarId,
    string Complaint,
    string? Note,
    int? Mileage,
    string? Plate,
    string? Vin,
    string? Master,
    long Discount,
    DiscountsDto Discounts,
    IReadOnlyList<WorkLineDto> Works,
    IReadOnlyList<PartLineDto> Parts,
    int Version,
    long DiscountWorkRub = 0,
    long DiscountPartRub = 0,
    string? OrderNote = null);

/// <summary>
/// Status and SegmentNo are plain ints here, whereas OrderListDto has an OrderState Status and an
/// int Segment; as an int, Status is written as a number, not a name.
/// </summary>
public sealed record OrderFormDto(
    int Id,
    int? ClientId,
    string ClientLabel,
    string? Phone,
    int? CarId,
    string CarLabel,
    string? Gov,
    string? Body,
    string? Color,
    int? Year,
    string? Vin,
    string? Complaint,
    int? Mileage,
    string? Master,
    int? MasterId,
    string? Note,
    IReadOnlyList<WorkLineDto> Works,
    IReadOnlyList<PartLineDto> Parts,
    long TotalWorkRub,
    long TotalPatsRub,
    DiscountsDto Discounts,
    int Status,
    string? DisplayNumber,
    int SegmentNo,
    int Version,
    long DiscountWorkRub,
    long DiscountPartRub);

public sealed record WorkCatalogDto(int Id, string Name, long Rate, string Norm);

public sealed record CarDto(int Id, string Line, string? Vin, string? Gov);
public sealed record ClientSaveDto(string Name, string? Phone, string? Notes, int? Id);

/// <summary>Current / previous registered owner from Torg detail.</summary>
public sealed record PhoneOwnerDto(DateOnly? Date, string? Name);

/// <summary>
/// Unlike CarDto, Gov is non-nullable here, the owning client is given by ClientId, and Id is
/// nullable.
/// </summary>
public sealed record CarSaveDto(string Line, string? Vin, string Gov, int ClientId, int? Id);

/// <summary>
/// ModelIds carries ids only; model names are not part of this record.
/// </summary>
public sealed record CatalogMakeDto(int Id, string Name, IReadOnlyList<int> ModelIds);
