using VelvoRix.Services.Licensing;

namespace VelvoRix.Services.Updates;

/// <summary>
/// Пометы обращения к сайту обновлений. Установка — в глобальных настройках самой
/// программы, база — бумажка с печатью в каждом файле.
/// </summary>
public sealed class CheckInService(SettingsService settings, LicenseService license)
{
    public async Task<CheckIn> GetAsync()
    {
        string install = await settings.GetAsync("Update.InstallId");
        if (!CheckIn.IsValid(install))
            await settings.SetAsync("Update.InstallId", install = CheckIn.NewId());

        string baseId = await settings.GetAsync("Base.Id");
        if (!CheckIn.IsValid(baseId))
            await settings.SetAsync("Base.Id", baseId = CheckIn.NewId());

        var state = license.Current ?? await license.RefreshAsync();
        return new CheckIn(install, baseId, state.Key?.LicenseNumber, CheckIn.StateOf(state.Status));
    }
}
