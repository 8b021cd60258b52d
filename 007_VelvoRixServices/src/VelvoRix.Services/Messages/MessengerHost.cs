using Microsoft.Extensions.Logging;
using VelvoRix.Services.Licensing;

namespace VelvoRix.Services.Messages;

/// <summary>
/// Sends the messages that are due and reads the clients' answers, while the
/// program is running.
/// </summary>
public sealed class MessengerHost : IDisposable
{
    /// <summary>How long one wait for the messenger's updates lasts, in seconds.</summary>
    private const int PollSeconds = 25;

    // --- setup ---

    /// <summary>The queue.</summary>
    private readonly ClientMessageService _messages;
    /// <summary>The program's own settings.</summary>
    private readonly SettingsService _settings;
    /// <summary>The licence.</summary>
    private readonly LicenseGate _license;
    /// <summary>Where a messenger client is taken from.</summary>
    private readonly IMaxBotFactory _factory;
    /// <summary>Where the program's notes go.</summary>
    private readonly ILogger<MessengerHost> _logger;

    /// <summary>Guards this host's state.</summary>
    private readonly Lock _lock = new();
    /// <summary>Cancelled to stop the loop.</summary>
    private CancellationTokenSource? _stop;
    /// <summary>Cancelled to cut the wait short when a note is queued.</summary>
    private CancellationTokenSource? _wake;

    /// <param name="messages">The queue.</param>
    /// <param name="settings">The program's own settings.</param>
    /// <param name="license">The licence.</param>
    /// <param name="factory">Where a messenger client is taken from.</param>
    /// <param name="logger">Where the program's notes go.</param>
    public MessengerHost(
        ClientMessageService messages,
        SettingsService settings,
        LicenseGate license,
        IMaxBotFactory factory,
        ILogger<MessengerHost> logger)
    {
        _messages = messages;
        _settings = settings;
        _license = license;
        _factory = factory;
        _logger = logger;
    }

    /// <summary>What came in this time — the screen, when it is open, fetches
    /// it as things change.</summary>
    /// <remarks>
    /// Fires on a worker thread, not the one the screen lives on; the screen
    /// moves back before touching its own state. The wake-up that every newly
    /// queued note makes is left out, or the screen would never leave off
    /// fetching once it has opened.
    /// </remarks>
    public event EventHandler? RepliesArrived;

    /// <summary>The reason the last round failed — gone again as soon as a
    /// round goes well.</summary>
    public string? Problem { get; private set; }

    // --- lifecycle ---

    /// <summary>Begins reading answers and sending what is due.</summary>
    public void Start()
    {
        using (_lock.EnterScope())
        {
            if (_stop is not null) return;
            _stop = new CancellationTokenSource();
            _messages.Queued += OnQueued;
            _ = Task.Run(() => LoopAsync(_stop.Token));
        }
    }

    /// <summary>Stops reading; what is in the queue stays and goes out with the next reading.</summary>
    public void Stop()
    {
        using (_lock.EnterScope())
        {
            _messages.Queued -= OnQueued;
            _stop?.Cancel();
            _stop = null;
        }
    }

    /// <inheritdoc/>
    public void Dispose() => Stop();

    /// <summary>Wakes the wait up, so that a note queued a moment ago is sent
    /// without waiting for it.</summary>
    private void OnQueued(object? sender, EventArgs e) => _wake?.Cancel();

    // --- the loop ---

    /// <summary>Reads answers and sends what is due, again and again, until the
    /// program stops.</summary>
    private async Task LoopAsync(CancellationToken stop)
    {
        IMaxBot? bot = null;
        string? botToken = null;

        while (!stop.IsCancellationRequested)
        {
            try
            {
                // While the licence does not cover messages, nothing is sent
                // and nothing is asked for.
                var token = _license.Works("messages")
                    ? await _messages.SendingTokenAsync()
                    : null;

                if (token is null)
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), stop);
                    continue;
                }

                // The client is rebuilt when the key is changed, so the new
                // one is put to the messenger the moment it is saved.
                if (bot is null || token != botToken)
                {
                    bot?.Dispose();
                    bot = _factory.Create(token);
                    botToken = token;
                }

                await _messages.ScheduleAsync();
                await _messages.SendQueuedAsync(bot, stop);

                // The wait for answers is cut short when a note is queued, so
                // that it goes out at once.
                using var wake = CancellationTokenSource.CreateLinkedTokenSource(stop);
                _wake = wake;
                MaxUpdates updates;
                try
                {
                    var marker = long.TryParse(await _settings.GetAsync("Messages.Marker"),
                        System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var saved)
                        ? saved
                        : (long?)null;
                    updates = await bot.UpdatesAsync(marker, PollSeconds, wake.Token);
                }
                catch (OperationCanceledException) when (!stop.IsCancellationRequested)
                {
                    continue; // The sleep was woken to send the new note; read again at once.
                }
                finally
                {
                    _wake = null;
                }

                // The screen is told only when the answers changed something.
                var seen = updates.Updates.Count > 0
                    && await _messages.ProcessAsync(bot, updates.Updates, stop) > 0;

                if (seen) RepliesArrived?.Invoke(this, EventArgs.Empty);

                if (updates.Marker is { } next)
                    await _settings.SetAsync("Messages.Marker",
                        next.ToString(System.Globalization.CultureInfo.InvariantCulture));

                Problem = null;
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A messenger failure does not stop the program; a minute's
                // wait is enough for the next round.
                Problem = ex is MaxException or ServiceException
                    ? ex.Message
                    : "Сообщения не отправлены — подробности в журнале программы.";
                _logger.LogWarning(ex, "Сообщения клиентам: a round failed");

                try { await Task.Delay(TimeSpan.FromMinutes(1), stop); }
                catch (OperationCanceledException) { break; }
            }
        }

        bot?.Dispose();
    }
}
