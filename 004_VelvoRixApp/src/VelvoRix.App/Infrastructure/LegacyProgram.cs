using VelvoRix.Services;
using Serilog;

namespace VelvoRix.App.Infrastructure;

/// <summary>
/// Прежняя программа «AutoService»: когда её база уже перенесена, предлагают один раз убрать то,
/// что от неё осталось, — записку на месте базы, прежнюю справку и старые журналы.
/// </summary>
public static class LegacyProgram
{
    private const string OfferedKey = "Legacy.RemovalOffered";

    public static async Task OfferRemovalAsync(AppPaths paths, SettingsService settings)
    {
        if (!LegacyData.IsNote(LegacyData.OldDatabasePath(paths)) || await settings.GetAsync(OfferedKey) is not null) return;
        await settings.SetAsync(OfferedKey, "1");
        if (!Dialogs.Confirm("База прежней программы «AutoService» перенесена в АвтоПост. "
                             + "Убрать то, что осталось от прежней программы: записку на месте её базы, прежнюю справку и старые журналы?"))
            return;
        try
        {
            LegacyData.CleanUp(paths, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), DateTime.Now);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "What is left of the program before the rename was not removed");
        }
    }
}
