using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace VelvoRix.App.Infrastructure;

/// <summary>Ссылки для клиента: постоянные страницы сайта.</summary>
public static class SiteLinks
{
    /// <summary>Публичная оферта по лицензии на услуги.</summary>
    public static readonly string Offer = "https://vendor-site.example/oferta";

    /// <summary>Политика конфиденциальности.</summary>
    public static readonly string Privacy = "https://vendor-site.example/privacy";

    /// <summary>Открыть ссылку. Пустой адрес — ничего не делать; отказ ОС — не падение: человеку показывают адрес.</summary>
    public static readonly ICommand Open = new RelayCommand<string>(url =>
    {
        // A null or blank address does nothing, so no warning dialog is shown.
        if (string.IsNullOrWhiteSpace(url)) return;

        try
        {
            // UseShellExecute hands the address to the OS default handler instead of trying to run
            // it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only OS launch failures are caught here. Any other exception still propagates.
            Log.Warning(ex, "Could not open {Url}", url);
            Dialogs.Warning($"Браузер не открылся. Адрес страницы: {url}");
        }
    });
}
