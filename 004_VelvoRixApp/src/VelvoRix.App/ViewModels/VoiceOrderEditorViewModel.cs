using CommunityToolkit.Mvvm.ComponentModel;
using VelvoRix.Services;
using VelvoRix.Services.Ai;

namespace VelvoRix.App.ViewModels;

/// <summary>Наряд со слов: мастер говорит или вписывает, что с машиной; разобранное ляжет в наряд.</summary>
public sealed partial class VoiceOrderEditorViewModel(VoiceOrderService voiceOrders, int clientId) : EditorViewModel
{
    public override string Title => "Наряд со слов";
    public override string SubmitCaption => "Разобрать";

    /// <summary>То, что мастер сказал или вписал.</summary>
    [ObservableProperty] public partial string? Said { get; set; }

    /// <summary>Разобранный наряд; null — ещё не разобран.</summary>
    public VoiceOrder? Result { get; private set; }

    protected override async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Said))
            throw new ServiceException("Скажите или впишите, что делать с машиной.");
        Result = await voiceOrders.ParseAsync(Said, clientId);
    }
}
