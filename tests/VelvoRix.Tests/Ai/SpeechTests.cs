/*
 * The services are built before the base set exists, so the recognizer starts out not ready. Once
 * the files are installed, the same recognizer loads them and turns tones into words.
 */
using Microsoft.Extensions.DependencyInjection;
using VelvoRix.Services.Ai;

namespace VelvoRix.Tests.Ai;

/// <summary>Распознавание речи: модель «Основного набора» открывается и отдаёт текст сказанного.</summary>
public sealed class SpeechTests
{
    [Fact]
    public async Task TheRecognizerLoadsItsModelAndReturnsTextForASound()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        await using var services = await TinyModels.ServicesAsync(dir);
        var speech = services.GetRequiredService<ISpeechRecognizer>();
        Assert.False(speech.IsReady);

        TinyModels.InstallBase(dir, "слово");
        // A low tone, 0.3 s of silence, then a high tone, which the test expects as «да нет».
        float[] sound = [.. TinyModels.Tone(300, 0.5), .. TinyModels.Tone(0, 0.3), .. TinyModels.Tone(5000, 0.5)];

        Assert.Equal("да нет", await speech.RecognizeAsync(sound));
        Assert.Equal("", await speech.RecognizeAsync(TinyModels.Tone(0, 1)));
    }
}
