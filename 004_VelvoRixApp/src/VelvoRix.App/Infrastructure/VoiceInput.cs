using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Serilog;
using VelvoRix.Services.Ai;

namespace VelvoRix.App.Infrastructure;

/// <summary>Gives a text box its own voice input button through an adorner.
/// <para>Attached rather than per field. When speech is not ready or there is no
/// microphone, the adorner is never attached and the button is not there.</summary>
public static class VoiceInput
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(VoiceInput),
            new PropertyMetadata(false, OnChanged));

    private static readonly DependencyProperty AdornerProperty =
        DependencyProperty.RegisterAttached("Adorner", typeof(VoiceAdorner), typeof(VoiceInput));

    internal const double Room = 26;

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box || e.NewValue is not true)
            return;
        box.Loaded += (_, _) => Attach(box);
        box.Unloaded += (_, _) => Detach(box);
        if (box.IsLoaded)
            Attach(box);
    }

    /// <summary>Speech is a service of the host's DI; when it cannot be resolved
    /// the field just has no button.</summary>
    private static SpeechService? Speech()
    {
        try
        {
            return App.Services.GetService(typeof(SpeechService)) as SpeechService;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    private static void Attach(TextBox box)
    {
        if (box.GetValue(AdornerProperty) != null)
            return;
        var speech = Speech();
        if (speech is not { IsReady: true } || !MicRecorder.HasMicrophone)
            return;
        var layer = AdornerLayer.GetAdornerLayer(box);
        if (layer == null)
            return;
        var adorner = new VoiceAdorner(box, speech);
        layer.Add(adorner);
        box.SetValue(AdornerProperty, adorner);
    }

    private static void Detach(TextBox box)
    {
        if (box.GetValue(AdornerProperty) is not VoiceAdorner adorner)
            return;
        adorner.Cancel();
        AdornerLayer.GetAdornerLayer(box)?.Remove(adorner);
        box.ClearValue(AdornerProperty);
    }
}
