using VelvoRix.Services.Updates;

namespace VelvoRix.Services.Support;

/// <summary>
/// Чат с поддержкой для окна «Поддержка»: вопрос уходит с пометами этой установки
/// (<see cref="CheckInService"/>), ответы читаются опросом. Прочитанное помнится в настройке
/// <c>Support.ReadUpTo</c> — по ней значок «Ответ поддержки» в меню.
/// </summary>
public sealed class SupportChatService(
    SupportChatClient client, CheckInService checkIn, OrganizationService organization, SettingsService settings)
{
    private const string ReadUpToKey = "Support.ReadUpTo";

    /// <summary>Версия программы — уходит с каждым вопросом.</summary>
    public static string Version { get; } = typeof(SupportChatService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>Ответы поддержки прочитаны: значок в меню гаснет.</summary>
    public event EventHandler? Read;

    /// <summary>Что уходит с вопросом: организация, номер лицензии и её состояние словом.</summary>
    public async Task<(string? Program, int? License, string State)> AboutAsync()
    {
        var who = await checkIn.GetAsync();
        return ((await organization.GetAsync())?.Name, who.License, who.State);
    }

    /// <summary>Сообщения диалога после номера <paramref name="after"/>; ответы поддержки среди них становятся прочитанными.</summary>
    public async Task<IReadOnlyList<SupportMessage>> LoadAsync(long after, CancellationToken cancel = default)
    {
        var who = await checkIn.GetAsync();
        var messages = await client.PollAsync(who.Install, after, false, Version, cancel);
        if (messages.Where(m => m.FromSupport).Select(m => m.Id).DefaultIfEmpty().Max() is var last && last > await ReadUpToAsync())
            await settings.SetAsync(ReadUpToKey, last.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Read?.Invoke(this, EventArgs.Empty);
        return messages;
    }

    /// <summary>Сколько ответов поддержки ещё не прочитано.</summary>
    public async Task<int> CheckAsync(CancellationToken cancel = default)
    {
        var who = await checkIn.GetAsync();
        var readUpTo = await ReadUpToAsync();
        return (await client.PollAsync(who.Install, readUpTo, true, Version, cancel)).Count(m => m.FromSupport && m.Id > readUpTo);
    }

    /// <summary>Отправляет вопрос со снимками экрана.</summary>
    public async Task<SupportMessage> SendAsync(string text, IReadOnlyList<SupportImage> images, CancellationToken cancel = default)
    {
        var who = await checkIn.GetAsync();
        var channel = await settings.GetAsync("Update.Channel") is { Length: > 0 } c ? c : "main";
        return await client.SendAsync(new SupportQuestion(who.Install, text.Trim(), Version, channel, who.License, who.State,
            (await organization.GetAsync())?.Name, images), cancel);
    }

    private async Task<long> ReadUpToAsync() =>
        long.TryParse(await settings.GetAsync(ReadUpToKey), out var id) ? id : 0;
}
