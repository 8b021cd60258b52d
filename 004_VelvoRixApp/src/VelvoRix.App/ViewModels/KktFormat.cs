using VelvoRix.Services.Kkt;

namespace VelvoRix.App.ViewModels;

/// <summary>Подписи кассы для плашек.</summary>
internal static class KktFormat
{
    /// <summary>Состояние смены кассы; <c>null</c> — касса не ответила или к этому компьютеру не подключена.</summary>
    public static string StateText(KktState? state) => state?.Text ?? "Касса не подключена";
}
