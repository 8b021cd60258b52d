namespace VelvoRix.PhoneLink;

/// <summary>
/// Transport bind + download configuration for the PC side of phone-link.
/// </summary>
/// <param name="HttpsPort">
/// TCP port the phone dials (<c>https://&lt;pc&gt;:HttpsPort</c>). Defaults to 47820.
/// </param>
/// <param name="DownloadPort">
/// Dedicated PC-only port that serves the Android APK over plain HTTP — no token,
/// no pairing, no prior-connection requirement. The phone fetches
/// <c>http://&lt;pc&gt;:DownloadPort/app</c> after OBEX bootstrap. Defaults to 47819
/// (distinct from the discovery port so APK downloads never reuse the
/// UDP discovery socket).
/// </param>
/// <param name="DiscoveryPort">
/// UDP port used for LAN discovery of the PC. Defaults to 47821.
/// </param>
/// <param name="LoopbackOnly">True limits Kestrel to loopback only (test/dev mode).</param>
/// <param name="AppFolder">
/// PC-local folder that contains Phone-App.apk + version.txt. Defaults to the
/// application's <c>Phone/</c> sub-folder.
/// </param>
public sealed record PhoneLinkOptions(
    int HttpsPort,
    int DownloadPort,
    int DiscoveryPort,
    bool LoopbackOnly,
    string AppFolder)
{
    /// <summary>Environment variable that overrides bind mode for test isolation.</summary>
    public const string BindVariable = "VELVORIX_PHONE_BIND";

    /// <summary>
    /// Builds the default options for the current machine. Honours the
    /// <see cref="BindVariable"/> environment variable so tests can bind loopback
    /// without touching production defaults.
    /// </summary>
    public static PhoneLinkOptions FromEnvironment()
    {
        // Only the exact value "loopback", in any casing, enables loopback binding; an unset,
        // empty or different value keeps the normal bind.
        var loopback = string.Equals(
            Environment.GetEnvironmentVariable(BindVariable),
            "loopback",
            StringComparison.OrdinalIgnoreCase);

        // Resolved from the application base directory rather than the working directory, so the
        // APK folder is found wherever the process was started from.
        var appFolder = Path.Combine(AppContext.BaseDirectory, "Phone");

        // Ports are fixed constants; only the bind mode varies with the environment, so every
        // instance on a machine uses the same three ports.
        return new PhoneLinkOptions(
            HttpsPort: 47820,
            DownloadPort: 47819,
            DiscoveryPort: 47821,
            LoopbackOnly: loopback,
            AppFolder: appFolder);
    }
}
