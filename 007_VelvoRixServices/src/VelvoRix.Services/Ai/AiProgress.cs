namespace VelvoRix.Services.Ai;
/// <summary>Ход загрузки файла набора: имя, сколько скачано и сколько всего.</summary>
public sealed record AiProgress(string File, long Done, long Total)
{
    /// <summary>
    /// Capped at 100, and 0 while Total is not above zero. 50 of 200 gives 25.
    /// </summary>
    public int Percent => Total > 0 ? (int)Math.Min(100, Done * 100 / Total) : 0;
}
