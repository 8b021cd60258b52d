/*
 * Declares immutable positional records that carry pairing, session, order, call, voice, client
 * and car data as plain values, with no behaviour of their own. Each record gets
 * compiler-generated value equality, deconstruction and with-expression copying, so two instances
 * with equal members compare equal. Trailing parameters with defaults can be left out when
 * constructing, so fields added at the end do not break existing constructor calls. Nested
 * records, such as OrderDto inside OrderListDto or VoiceWorkDto inside VoiceOrderNeedsDto, build
 * larger payloads from smaller ones.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

// ——— Pairing ——————————————————————————————————————————————
public sealed record PairRequest(string Code, string DeviceName);
public sealed record PairResponse(string DeviceId, string Role);
/// <summary>
/// BusinessDay is a DateOnly here but a string in SessionDto, so code that moves the day from one
/// record to the other has to convert it.
/// </summary>
public sealed record HelloDto(
    bool Paired, string? Role, string AppVersion, DateOnly BusinessDay, bool HasSession,
    string? Host = null, string? Subscription = null);
/// <summary>
/// CanSeeFinances defaults to true, so a caller that leaves it out grants finance visibility rather
/// than hiding it.
/// </summary>
public sealed record SessionDto(
    string Role, string UserId, string Name, string BusinessDay, bool CanWrite, string? SelectedOrderId,
    bool CanSeeFinances = true,
    // МАКС: id бота (для QR) и готовность вкладки
    string? MaxBotId = null, bool MaxTab = false);

// МАКС — QR привязки мастера: ссылка на бота
public sealed record MaxQrDto(string Url);
public sealed record ErrorDto(string Code, string Message);
/// <summary>
/// Size is a long, so lengths beyond int range fit. Sha256 and Notes stay null when they are not
/// given.
/// </summary>
public sealed record AppVersionDto(string Version, long Size, string? Sha256 = null, string? Notes = null);

public sealed record DayDto(
    DateOnly Day, bool Working, DateTime? Since,
    string? Driver, string? TaxiNote, string? TaxiAbout, int Todo);
/// <summary>
/// Generated equality compares Items by reference, so two instances that hold the same orders in
/// different list objects are not equal.
/// </summary>
public sealed record OrderListDto(
    string? SelectedId, IReadOnlyList<OrderDto> Items,
    int Todo, string? DriverName = null);
/// <summary>
/// Department falls back to a fixed text when omitted. DayPayDone is nullable, so an unknown
/// payment state stays distinct from false.
/// </summary>
public sealed record CallerCardDto(
    bool Status, bool Lamp, bool Shift, double? DayHours, int DayOrders, bool? DayPayDone,
    string? Department = "Такси");

/// <summary>
/// Photos and Presets are mutable Lists, and a with-expression copy shares the same list objects.
/// Adding a photo through one copy therefore shows up in the other.
/// </summary>
public sealed record OrderDto(
    string Id, string CallerE164, string? Car, string? CarCode, int? Tow,
    string State, string? Notes, string? PaymentLink, bool PayDone, string Driver, string? DriverAbout,
    List<GalleryItemDto>? Photos = null,
    List<PresetDto>? Presets = null,
    string? TollFree = null);

public sealed record ClientDto(
    int Id, string Name, int? OwnerId, string? Phone,
    string? Car, string? Vin, string? Plate, string? CarNotes);
public sealed record ClientListItemDto(int Id, string Name, string? Phone);
public sealed record LinkMessage(string Url, string Text);
/// <summary>
/// When left out, Stage defaults to "new", CanWrite to true, and Comment and SessionCarId to null.
/// Every earlier member must be supplied.
/// </summary>
public sealed record CallDto(
    int Id,
    string ClientName,
    int? CarId,
    string? CarDescription,
    string? Plate,
    int Line,
    string Started,
    int Resolved,
    string? Task,
    string? Text,
    bool CanWrite = true,
    string? Comment = null,
    int? SessionCarId = null,
    string Stage = "new");

public sealed record VoiceTextDto(string Text);
public sealed record VoiceBookingDto(
    string Summary,
    string TaskText,
    string DoText,
    string? Comment);

public sealed record VoiceTextRequest(
    int? CarId, string? CarDesc, string? Model, int? Year,
    string Complaint, string? Ask, string? Manner, string? Sex,
    bool? Status = null);

public sealed record VoiceOrderRequestDto(
    int? CarId,
    string? Model, int? Year);
public sealed record VoiceOrderDto(
    string Summary,
    string Comment,
    string TaskText,
    string DoText);

public sealed record ShiftNotesDto(string Notes);
/// <summary>
/// DayOrders defaults to 0 rather than null, so an omitted count cannot be told apart from a real
/// zero. DayHours and DayPayDone use null to mean absent.
/// </summary>
public sealed record ClosePhoneResult(bool Ok, string? Error,
    string? BriefName = null,
    double? DayHours = null,
    int DayOrders = 0,
    bool? DayPayDone = null);

public sealed record RerouteRequest(
    string Phone,
    int SourceCarId,
    int DestCarId,
    string? DestCarNumber,
    string? Driver,
    string? Comment,
    int? MapPointCarId,
    int? CurrentCarId);

public sealed record RerouteResult(bool Ok, string? Error);

/// <summary>
/// Every parameter after Corrected has a default of null, zero or false, so a minimal instance
/// needs only Work, Text and Corrected.
/// </summary>
public sealed record VoiceOrderNeedsDto(IReadOnlyList<VoiceWorkDto> Work, string Text, bool Corrected,
    string? FromLea = null, int Queue = 0, bool Priced = false, int Actual = 0,
    bool IsMy = false, int Words = 0, int WordsGuessed = 0, int Rejected = 0,
    string? Marked = null);
public sealed record VoiceWorkDto(IReadOnlyList<PartLineDto> Parts, string? Who, string? Code, int Times, string? Words = null, string? Kind = null, string? Team = null, string? Note = null);

/// <summary>
/// SlavePart is a required array and is compared by reference in equality, unlike the optional
/// trailing strings.
/// </summary>
public sealed record PartLineDto(string Head, string HeadText, string? ZakId, string? PartName, int Qty,
    PartSaveDto[] SlavePart, string? Role = null, string? Code = null, string? Who = null, string? Words = null, string? Note = null);
public sealed record PartSaveDto(string XzId, string? PartName, int Qty, string ZaId);
/// <summary>
/// Only Phone is required. Line and FirstSrv default to 0 and all other members default to null, so
/// passing just a phone yields an otherwise empty request.
/// </summary>
public sealed record RecordOrderRequest(
    string Phone, string? Name = null, string? Plate = null, int? CarId = null,
    int Line = 0,
    string? Comment = null,
    string? Problem = null,
    int? Speciality = null,
    List<int>? MetaOil = null,
    int? PlanCallTown = null,
    string? StatusLine = null,
    int FirstSrv = 0,
    int? Teacher = null,
    string? Parts = null,
    string? Km = null,
    int? CallId = null,
    int? Attentions = null);
public sealed record RecordOrderDto(
    bool Ok, int? PhoneTown, int? CallId,
    int? ClientId, string ClientName, string? Error);
public sealed record OrderSaveDto(
    string Phone, string? Client, string? Restart,
    int? CarId, string? PhoneDesc, string? Note);
/// <summary>
/// Only EditingOrderId and SelectedServiceIds may be omitted. They default to null, and all earlier
/// members must be supplied.
/// </summary>
public sealed record OrderFormDto(
    int ServiceCarId, string Label, DateOnly Day, DateTime Started,
    string Client, string? CarDesc, string? Plate, int? Tow,
    IReadOnlyList<WorkPickDto> Works, IReadOnlyList<PhotoDto> Photos,
    string? Comment, int? EditingOrderId = null,
    IReadOnlyList<int>? SelectedServiceIds = null);
public sealed record VoiceOrderNeedDto(IReadOnlyList<string> Lines, string? Code, int Times);
/// <summary>
/// Hours is a decimal, so a value such as 1.5 keeps exact base-ten precision instead of binary
/// rounding.
/// </summary>
public sealed record VoiceOrderSaveDto(
    string? Speciality, IReadOnlyList<VoiceOrderNeedDto> Needs,
    string? Comment, string? Status, string? BreakReason, decimal Hours);
public sealed record VoiceReskanDto(IReadOnlyList<VoiceOrderNeedDto> Needs, IReadOnlyList<string> Words, string Source, string? Reasons = null);
public sealed record WorkCatalogDto(IReadOnlyList<WorkPickDto> Items);
public sealed record ProductDto(
    int ProductId, string Code, string? Name, string? Desc, int? SpesLink, string? Unit,
    decimal? Price, bool IsAvail = false, string? Storage = null);
public sealed record ProductPickDto(
    int ProductId, string Code, string? Name, decimal? Price, int Qty, bool Ad, int? SrvCarId);
public sealed record CarDto(
    int Id, int OwnerId, string? Plate, string? Make, string? Model,
    string? Year, string? Vin, string? ChassisNumber = null, string? BodyNumber = null,
    string? EcuNumber = null, string? YearOfIssue = null,
    string? CarType = null, string? CarNotes = null);
/// <summary>
/// Cars can be null as well as empty, and code reading it must handle both before iterating.
/// </summary>
public sealed record ClientSaveDto(int? Id, string Name, int? OwnerId, string? Phone,
    IReadOnlyList<CarSaveDto>? Cars, string? CarType = null);
public sealed record PhoneOwnerDto(int Id, string Name);
/// <summary>
/// Unlike CarDto, none of these members has a default, so all fourteen values must be given on
/// construction.
/// </summary>
public sealed record CarSaveDto(int Id, string? Plate, string? Make, string? Model,
    string? Year, string? Vin, string? ChassisNumber, string? BodyNumber, string? EcuNumber,
    string? YearOfIssue, string? CarType, string? CarNotes, bool Owned, int OwnerId);
public sealed record CatalogMakeDto(int Id, string Name);
