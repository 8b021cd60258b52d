using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace VelvoRix.Phone.Contracts;

/// <summary>Salom javobi: versiya + kim ekanligi. Ilova va plugin versiyani shu bilan tekshiradi.</summary>
public sealed record HelloDto(string PhoneVersion, string BooksVersion, OwnerDto Owner);

/// <summary>Bog'lanish so'rovi: salon kodi va Telegram nomeri.</summary>
public sealed record PairRequest(string Code, string TelegramPhone);

/// <summary>Bog'lanish javobi: eski telefonni chiqarib yuborish kerakmi.</summary>
public sealed record PairResponse(bool Bound, string? ReplacePhone);

/// <summary>Seans holati: ulanganda yoki Telegramda OK bosilganda.</summary>
public sealed record SessionDto(bool Ok, string BooksVersion, OwnerDto Owner);

/// <summary>MAX uchun QR surat ma'lumoti (PNG, base64).</summary>
public sealed record MaxQrDto(string QrPngBase64, int ExpiresIn);

/// <summary>Validatsiya natijasi: xato matnlari.</summary>
public sealed record ErrorDto(List<string> Errors);

/// <summary>Eng yangi APK versiyasi. ok=false bo'lsa apkUrl bo'sh.</summary>
public sealed record AppVersionDto(int Code, string Name, string ApkUrl, bool Ok);

/// <summary>Kunlik taqvimdagi bir katak.</summary>
public sealed record DayDto(DateOnly Day, int Count, int TotalSum, int UnpaidSum);

/// <summary>Sana bo'yicha buyurtmalar ro'yxati.</summary>
public sealed record OrderListDto(DateOnly Day, List<OrderDto> Orders);

/// <summary>Qo'ng'iroqlar ro'yxati. truncated: ro'yxat uzildi (6 oylik aynan, yakka ko'rinish 200 ta).</summary>
public sealed record CallsListDto(IReadOnlyList<CallDto> Items, bool Truncated = false);

/// <summary>Telefondan kelgan qo'ng'iroqdagi mijoz–avto kartasi (Eramiz'dagi kabi). Product — egalik:
/// null = ularni kutyapmiz; Owns=0 = yo'q; 1 = ha (u yerda sozlangan usul bo'yicha).</summary>
public sealed record CallerCardDto(string? CarText, int? Mileage, string Phone, string? Client, bool HasCar, bool? Product = null);

/// <summary>Bitta buyurtma (taqvim katagi / ochilgan buyurtma).</summary>
public sealed record OrderDto(string Id, string Client, string? ClientId, string? Phone, int? CarId, string? CarText, DateTime LastUpdate, string? Serial, int SumTotal, int Paid, int Balance, string Comment, bool IsDone, bool IsLocked);

/// <summary>Mijoz karta ma'lumotlari (yakka ko'rinish uchun).</summary>
public sealed record ClientDto(string? Id, string Name, string Phone, string Email, string Gender, string Comment, DateOnly? BirthDate, bool IsInactive, string CreatorUser, DateTime? LastVisit, string? CarText, string? CarSer, int? CarId, int? CarMileage, IReadOnlyList<PhoneOwnerDto> Phones);

/// <summary>Mijozlar ro'yxatidagi bir qator. DailyId — shu kundagi buyurtmalardan birining Id si:
/// bosilganda o'sha buyurtma ochiladi.</summary>
public sealed record ClientListItemDto(string Id, string Name, bool IsInactive, string? CarText, DateTime? LastVisit, string? DailyId);

/// <summary>Yangi ish turi qo'shuvchi SQL/PowerShell uchun tayyor matnlar.</summary>
public sealed record LinkMessage(string Sql, string PowerShell);

/// <summary>Qo'ng'iroqlardagi bitta qator.</summary>
public sealed record CallDto(string CallId, DateTime Time, string Phone, string? Client, string? ClientId, string? CarText, bool HasCar, bool? HasProduct);

/// <summary>Bitta yozuv. Serverdagi boshqa ilovalar shuni plugin to'plashi uchun ishlatadi.</summary>
public sealed record AppointmentDto(string Id, DateOnly DateStart, DateOnly DateEnd, int TotalCount, string Status, string Description, string DoctorName, DateOnly LastUpdate, string PatientName, string PatientId, bool InQueue, int? QueueStatus, bool QueueIsResetTime, bool QueueIsJumpIn, string BarCodeId, string BarCodeUrl, string CreatorUser, int? CpTermId, string? CpTermName);

/// <summary>Buyurtma tahrirlash oynasida turadigan katalog.</summary>
public sealed record OrderFormDto(OrderDto Order, int Multiplicity, IReadOnlyList<WorkCatalogDto> WorkCatalog, IReadOnlyList<ProductPickDto> ProductsPick, IReadOnlyList<string> ClientCars, IReadOnlyList<ServiceDto> Services);

/// <summary>Buyurtma shaklidagi xizmat: id va nomi.</summary>
public sealed record ServiceDto(string Id, string Name);

/// <summary>Ish turi katalogidagi bir qator.</summary>
public sealed record WorkCatalogDto(string Code, decimal SumS, decimal SumB, bool Ex, bool Bp, bool? Norm = null);

/// <summary>Mahsulot tanlash ro'yxatidagi bir qator.</summary>
public sealed record ProductPickDto(string Code, string Name, decimal Sell, bool Bp, bool Ex);

/// <summary>Bitta yozuv, plugin to'plagan ko'rinishda. Bo'sh maydon <c>null</c> yuboriladi
/// (sxemadagi `undefined` telefonda `null` deb o'qiladi). Faoliyat so'ralganda <see cref="Activity"/> to'ladi;
/// so'ralmasa — <c>null</c> (telefon eski usulga tushadi).</summary>
public sealed record AppointmentSaveDto(string? Id, DateOnly? DateStart, DateOnly? DateEnd, int? TotalCount, string? Status, string? Description, string? DoctorName, DateOnly? LastUpdate, string PatientName, string PatientId, bool InQueue, int? QueueStatus, bool? QueueIsResetTime, bool? QueueIsJumpIn, string? BarCodeId, string? BarCodeUrl, string? CpTermId, string? Prefix, string? Phone, string? WorkDescription, DateOnly PostingDate, bool Force, ActivityDto? Activity);

/// <summary>To'plagichda yaratilgan buyurtma. Balands=0 bo'lsa darhol «Bajarildi» — to'lov sanab olinadi.</summary>
public sealed record BookingDto(string Serial, int SumTotal, int Balance);

/// <summary>Mijoz/avtomobil qidirish natijasi (bot ishlatadigan asosiy qism).</summary>
public sealed record VoiceTextDto(string? ClientCode, string? PhoneVariant, string? CarVariant);

/// <summary>Ha deyilgandan keyin: topilgan matnlar asosida saqlash (yoki shu mijoz/avto ketadi).</summary>
public sealed record VoiceBookingDto(string Serial, int SumTotal, int Balance, string ClientName, bool Created, bool WorkAdded, bool OwnNotified);

/// <summary>Buxgalteriya 1C yozuvi: mijoz + avto matni bitta harakat bilan.</summary>
public sealed record VoiceOrderRequestDto(string Text, int? ClientId);

/// <summary>ClientId bor bo'lsa — o'sha mijozga: «Heard» eshitilgan avto shu mijozda bo'lmasa — o'shanda
/// haqiqatan yaratiladi; avto topilsa — o'zi ishlatiladi, birini qo'zg'atmaydi.</summary>
public sealed record VoiceOrderDto(string Heard, int? ClientId, string? ClientName, string? ClientPhone, int? CarId, string? CarText, int? Mileage, string? Complaint, IReadOnlyList<VoiceWorkDto> Works);

/// <summary>Smena hisoboti matni (mijoz hisobi — shrift katta, oddiy PDF uchun).</summary>
public sealed record ShiftNotesDto(decimal Cash, decimal Transfer);

/// <summary>MAX yozuvi — plugindagi RecordOrderRequest bilan shakli bir xil (subject plugin).
/// Operatorlik tavsiyasi: o'sha QoldiqService (TopProductsFromSlAsync).</summary>
public sealed record RecordOrderRequest(int PrId, int? ClientId, int? CarId, string? CarText, string? Complaint, int? Mileage, bool FillTopProducts, IReadOnlyList<RecordWorkDto> Works);

/// <summary>Yozilgan buyurtma (shaklda tekshirilgan bo'lsa — <paramref name="Form"/>).</summary>
public sealed record RecordOrderDto(string Serial, int SumTotal, int Balance, OrderFormDto? Form = null);

/// <summary>Buyurtmani saqlash natijasi: tekshirish (saqlanmaydi) yoki saqlangan buyurtma.</summary>
public sealed record OrderSaveDto(bool Saved, OrderDto? Order, int? WorkDayId, string? Serial, string[] Problems, bool LineAdded, bool Faulty = false, string? FaultMessage = null);

/// <summary>Buxgalteriya 1C nomlaridan tanlangan avtomobil (id + sana oralig'idagi yig'indi).</summary>
public sealed record CarDto(int Id, string CarText);

/// <summary>Yangi mijoz (POST /api/clients) — EasyUI karta oynasi bilan bir xil.</summary>
public sealed record ClientSaveDto(string Name, string Gender, string Phone, string Tel, string Comment, string ClientSer, string Birthday);

/// <summary>Avtomobilga egalik qilgan mijoz.</summary>
public sealed record PhoneOwnerDto(string Id, string Name, string CarText, int? Mileage);

/// <summary>1C avtomobil qo'shish/tahrirlash — EasyUI karta oynasi bilan bir xil maydonlar.</summary>
public sealed record CarSaveDto(string? Id, string Vin, string RegNum, int Year, int? MakeId, string CarMakeModif, string? ClientId, int Mileage);

/// <summary>Buxgalteriya turi (popup mening ketma-ketligimda chiqadigan).</summary>
public sealed record AgencyDto(string Code, string Name);

/// <summary>Ish joyining (AppLocker) katalogidagi bitta qator — avtoversiya palatasiga qaraganida
/// ko'rinadigan narsa: u yerda nimalar bor (keshdan), endi nimalar chiqadi, kimdan kelib tushgan,
/// qaysi avtoversiyaga qaraganida ko'ringan.</summary>
public sealed record AppMarushRowDto(string Name, string Av, string? Src, bool Removed, string LastSeen);
