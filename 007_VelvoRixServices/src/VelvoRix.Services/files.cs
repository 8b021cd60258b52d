/*
 * Names every settings key the program uses as a constant string, plus LicenseModuleTrial for
 * per-module keys and the ThisPc set. SettingsService checks each key against ThisPc: members are
 * read from and written to this-pc.json in the data folder, and all other keys go to the shared
 * Settings table. With a server base, a per-computer key missing from the file reads as null.
 * Otherwise GetAsync falls back to the table, and KeepThisPcAsync copies such values into the
 * file.
 */
namespace VelvoRix.Services;

/// <summary>
/// Each value is the stored key itself, in the Settings table or in this-pc.json, so changing a
/// string leaves values saved under the old one unread.
/// </summary>
public static class SettingKeys
{
    /// <summary>
    /// Both backup keys are in ThisPc, so each computer keeps its own in this-pc.json.
    /// </summary>
    public const string BackupYandex = "Backup.Yandex";
    public const string BackupCloudFolder = "Backup.CloudFolder";
    public const string CheaperOffers = "Supplier.CheaperOffers";
    public const string WorkingHours = "Calendar.WorkingHours";
    public const string PrintLogo = "Print.Logo";
    public const string PrintTerms = "Print.Terms";
    public const string PrintCopies = "Print.Copies";
    /// <summary>
    /// Only the printer choice is per-computer; logo, terms and copies stay in the shared table.
    /// </summary>
    public const string PrintPrinter = "Print.Printer";
    public const string EdoFolder = "Documents.EdoFolder";
    public const string AccountingExport = "Accounting.Export";
    public const string AccountingFolder = "Accounting.Folder";
    public const string UpdateFolder = "Update.Folder";
    /// <summary>
    /// UpdateFolder and UpdateInstallId are per-computer; source, URL and channel are shared by the
    /// whole base.
    /// </summary>
    public const string UpdateSource = "Update.Source";
    public const string UpdateUrl = "Update.Url";
    public const string UpdateChannel = "Update.Channel";
    public const string UpdateInstallId = "Update.InstallId";
    public const string SupportSeen = "Support.Seen";
    public const string SupportActive = "Support.Active";
    public const string BaseId = "Base.Id";
    public const string LegacyRemovalDeclined = "Legacy.RemovalDeclined";
    /// <summary>
    /// All three Ui keys are in ThisPc, so each computer keeps its own theme, columns and menu
    /// state.
    /// </summary>
    public const string UiTheme = "Ui.Theme";
    public const string UiColumns = "Ui.Columns";
    public const string UiMenuCollapsed = "Ui.MenuCollapsed";
    public const string WorksPricing = "Works.Pricing";
    public const string WorksHourRate = "Works.HourRate";
    public const string LastDocumentNumber = "Documents.LastNumber";
    public const string BaseMaintenance = "Base.Maintenance";
    public const string BaseStamp = "Base.Stamp";
    public const string BaseProgramVersion = "Base.ProgramVersion";
    public const string PcRole = "Pc.Role";
    /// <summary>
    /// OfficePc is a value, not a key: IsOfficePcAsync compares the stored PcRole value with it,
    /// and only on a server base.
    /// </summary>
    public const string OfficePc = "office";
    /// <summary>
    /// No License key is in ThisPc, so every license value lives in the shared table.
    /// </summary>
    public const string LicenseKey = "License.Key";
    public const string LicenseTrialStart = "License.TrialStart";
    public const string LicenseLastSeen = "License.LastSeen";
    public const string LicenseServerPc = "License.ServerPc";
    public const string LicenseMove = "License.Move";
    public const string LicenseCleanupOffered = "License.CleanupOffered";
    /// <summary>
    /// LicenseModuleTrial below appends the module name, so module Tires gives
    /// License.ModuleTrial.Tires.
    /// </summary>
    public const string LicenseNewest = "License.Newest";

    /// <summary>Ключ пробного периода отдельного модуля.</summary>
    public static string LicenseModuleTrial(string module) => "License.ModuleTrial." + module;
    public const string TireSettings = "Tires.Settings";
    public const string FleetSettings = "Fleet.Settings";
    public const string FleetInvoiceNumber = "Fleet.InvoiceNumber";
    public const string PhotoSettings = "Photos.Settings";
    /// <summary>
    /// PhotosSwept is per-computer while PhotoSettings is shared.
    /// </summary>
    public const string PhotosSwept = "Photos.Swept";
    public const string PhoneCertificate = "Phone.PcCertificate";
    public const string KktSettings = "Kkt.Settings";
    public const string MessageSettings = "Messages.Settings";
    /// <summary>
    /// Only MessagesToken and MessagesMarker are per-computer; MessageSettings, bot, secret and
    /// since are shared.
    /// </summary>
    public const string MessagesToken = "Messages.Token";
    public const string MessagesBot = "Messages.Bot";
    public const string MessagesSecret = "Messages.Secret";
    public const string MessagesSince = "Messages.Since";
    public const string MessagesMarker = "Messages.Marker";

    /// <summary>Справочник транспортных средств.</summary>
    public const string ServiceVehicles = "Catalog.ServiceVehicles";
    public const string OrderWorksDiscountUnit = "Orders.WorksDiscountUnit";
    public const string OrderPartsDiscountUnit = "Orders.PartsDiscountUnit";
    public const string ShiftsOrder = "Shifts.Order";
    public const string SupplierOrdersLast = "Suppliers.OrdersLast";
    public const string SalaryOverpay = "Salary.AllowOverpay";
    public const string SalaryPeriods = "Salary.Periods";
    public const string OrderFirstNumber = "Orders.FirstNumber";
    public const string ShiftsExtended = "Shifts.Extended";

    /// <summary>
    /// None of the Ai keys is in ThisPc, so all of them are shared across computers.
    /// </summary>
    public const string AiMachine = "Ai.Machine";
    public const string AiMachineSeen = "Ai.MachineSeen";
    public const string AiMorning = "Ai.Morning";
    public const string AiMorningLock = "Ai.MorningLock";
    public const string AiMorningParts = "Ai.MorningParts";

    /// <summary>
    /// Ключи, которые действуют на этом компьютере, а не на всей базе: тема и
    /// колонки окна, принтер, где лежат EDO/бухгалтерия и обновление.
    /// Лицензии это не касается — она у всей системы общая.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> ThisPc =
        new System.Collections.Generic.HashSet<string>
        {
            UiTheme, UiColumns, UiMenuCollapsed, PrintPrinter, EdoFolder,
            AccountingFolder, UpdateFolder,
            BackupCloudFolder, BackupYandex, LegacyRemovalDeclined, PcRole,
            MessagesToken, MessagesMarker, PhotosSwept, PhoneCertificate,
            UpdateInstallId, SupportSeen, SupportActive
        };
}
