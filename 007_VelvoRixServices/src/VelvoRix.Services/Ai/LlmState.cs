namespace VelvoRix.Services.Ai;

/// <summary>Where the language model is, as one snapshot.</summary>
/// <param name="Place">Whether the model runs here or on another machine.</param>
/// <param name="Machine">The other machine the model runs on.</param>
/// <param name="SeenAt">When the language model was last heard from.</param>
/// <param name="Online">Whether that machine answers now.</param>
public sealed record LlmState(LlmPlace Place, string Machine, DateTime? SeenAt, bool Online)
{
    /// <summary>True when the model runs here, or on another machine that is online.</summary>
    public bool CanAsk => Place == LlmPlace.Here || (Place == LlmPlace.Machine && Online);
}
