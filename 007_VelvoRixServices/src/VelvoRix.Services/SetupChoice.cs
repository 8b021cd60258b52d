using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvoRix.Services;

/// <summary>A pending first-run choice, saved to a file in the data folder.</summary>
public sealed record SetupChoice(string Mode, string? Role = null)
{
    public const string FileName = "setup.json";

    /// <summary>One computer alone, one computer serving the rest, or one of the rest.</summary>
    public const string OnePc = "single";
    public const string Server = "server";
    public const string Client = "client";

    /// <summary>True when this computer works on the shared database.</summary>
    public bool IsOffice => Mode == Client && Role != "main";

    /// <summary>The saved choice, or null when there is none or it is unreadable.</summary>
    /// <remarks>A corrupt file is deleted rather than trusted or left in the way.</remarks>
    public static SetupChoice? Read(string dataDir)
    {
        var path = Path.Combine(dataDir, FileName);
        if (!File.Exists(path))
        {
            return null;
        }

        // Only parse errors are caught; read failures still throw.
        try
        {
            // Case-insensitive names let lowercase "mode" and "role" keys bind.
            var choice = JsonSerializer.Deserialize<SetupChoice>(
                File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A JSON null or an unknown mode is handled like malformed text, so the file is
            // deleted too.
            if (choice?.Mode is OnePc or Server or Client)
            {
                return choice;
            }
        }
        catch (JsonException)
        {
            // Fall through: it is forgotten below.
        }

        File.Delete(path);
        return null;
    }

    public static void Forget(string dataDir) => File.Delete(Path.Combine(dataDir, FileName));
}
