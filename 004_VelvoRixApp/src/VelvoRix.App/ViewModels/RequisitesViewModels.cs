/*
 * Edits an organisation's requisites: Load copies an Organization, or null, into bindable
 * observable properties, and ToEntity builds a fresh Organization from the edited values. Fields
 * the editor does not show (Id, CreatedAt, CreatedById, Version, LogoFileName) are taken from the
 * entity last passed to Load. Call Load before ToEntity; otherwise those fields come out as 0,
 * default or null.
 */
using VelvoRix.Data;
using VelvoRix.Data.Entities;
using CommunityToolkit.Mvvm.ComponentModel;

namespace VelvoRix.App.ViewModels;

// ============================================================
// Редактор реквизитов анкеты.
// ============================================================
public partial class RequisitesEditorViewModel : ObservableObject
    {
        /// <summary>Статичный список вариантов НДС для комбобокса.</summary>
        public IReadOnlyList<Choice<VatMode>> VatModes { get; } = Enum.GetValues<VatMode>()
            .Select(v => new Choice<VatMode>(v, AuditFormatter.EnumCaption(v)))
            .ToList();

        /// <summary>
        /// Set only by Load. ToEntity reads the record's identity and audit fields from it, since
        /// the editor has no properties for them.
        /// </summary>
        private Organization? _original;

        public RequisitesEditorViewModel()
        {
            SelectedVat = VatModes[0];   // инициализируем первым элементом, чтобы не было null до первого FillFrom
        }

        /// <summary>
        /// true = частный мастер (физ. лицо), false = организация / ИП.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCompany), nameof(KindText))]
        private bool _isPrivate;
        /// <summary>
        /// Inverse view of IsPrivate. Setting it goes through IsPrivate, whose attribute also
        /// raises change notifications for IsCompany and KindText.
        /// </summary>
        public bool IsCompany { get => !IsPrivate; set => IsPrivate = !value; }

        /// <summary>true — переключатель организация/ИП|мастер показывает сама вкладка;
        /// false (окно анкеты) — тип фиксирован первым запуском.</summary>
        public bool CanChooseKind { get; init; }

        /// <summary>
        /// Recomputed on every read. The UI sees a new value because IsPrivate's attribute raises a
        /// notification for KindText.
        /// </summary>
        public string KindText => IsPrivate
            ? "Частный мастер — выбрано при первом запуске программы."
            : "Организация или ИП — выбрано при первом запуске программы.";

        [ObservableProperty] private string _ownerName;
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _inn = "";
        [ObservableProperty] private string _kpp;
        [ObservableProperty] private string _ogrn;
        [ObservableProperty] private string _address = "";
        [ObservableProperty] private string _phone = "";
        [ObservableProperty] private string _email;
        [ObservableProperty] private string _directorName;
        [ObservableProperty] private string _bankName;
        [ObservableProperty] private string _bik;
        [ObservableProperty] private string _settlementAccount;
        [ObservableProperty] private string _correspondentAccount;
        [ObservableProperty] private string _directorPosition;
        [ObservableProperty] private string _chiefAccountantName;

        [ObservableProperty] private Choice<VatMode> _selectedVat = null!;  // заполняется в конструкторе; здесь = — избавляем от CS8618
        [ObservableProperty] private DateTime? _ogrnDate;

        /// <summary>
        /// Копирует данные из сущности Organization в свойства редактора.
        /// </summary>
        public void Load(Organization? org)
        {
            _original = org;
            // VatModes holds every defined VatMode member, so any defined value finds its Choice
            // here. A null org falls back to VatMode.None.
            SelectedVat = VatModes.First(c => c.Value == (org?.VatMode ?? VatMode.None));
            // By this point _original is already null. A following ToEntity call therefore
            // produces an entity with Id 0 and Version 0.
            if (org == null) return;   // null → значения по умолчанию.
            IsPrivate = org.IsPrivate; OwnerName = org.OwnerName; Name = org.Name; Inn = org.Inn; Kpp = org.Kpp; Ogrn = org.Ogrn; Address = org.Address;
            Phone = org.Phone; Email = org.Email; DirectorName = org.DirectorName; BankName = org.BankName;
            Bik = org.Bik; SettlementAccount = org.SettlementAccount; CorrespondentAccount = org.CorrespondentAccount;
            DirectorPosition = org.DirectorPosition; ChiefAccountantName = org.ChiefAccountantName;
            OgrnDate = org.OgrnDate;
        }

        /// <summary>Сконвертирует UI-значения обратно в сущность Organization для сохранения.</summary>
        public Organization ToEntity()
        {
            // Builds a new object instead of changing _original. For example, an original with Id
            // 5 and Version 3 yields Id 5 and Version 3, and no original yields 0 and 0.
            var o = new Organization { Id = _original?.Id ?? 0, CreatedAt = _original?.CreatedAt ?? default,
                CreatedById = _original?.CreatedById, Version = _original?.Version ?? 0,
                LogoFileName = _original?.LogoFileName };
            o.IsPrivate = IsPrivate; o.OwnerName = OwnerName; o.Name = Name; o.Inn = Inn; o.Kpp = Kpp; o.Ogrn = Ogrn; o.Address = Address;
            o.Phone = Phone; o.Email = Email; o.DirectorName = DirectorName; o.BankName = BankName;
            o.Bik = Bik; o.SettlementAccount = SettlementAccount; o.CorrespondentAccount = CorrespondentAccount;
            o.DirectorPosition = DirectorPosition; o.ChiefAccountantName = ChiefAccountantName;
            // .Date keeps only the calendar day, so a picked value with a 15:30 time becomes
            // midnight of the same day. A null SelectedVat is stored as VatMode.None.
            o.OgrnDate = OgrnDate?.Date; o.VatMode = SelectedVat?.Value ?? VatMode.None;
            return o;
        }
    }
