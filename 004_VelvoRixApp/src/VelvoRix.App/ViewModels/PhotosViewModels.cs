/*
 * Pairs an order photo row with an optional thumbnail for a photo strip; Caption joins the kind
 * text with the time taken as day.month hour:minute, and IsElsewhere is simply the inverse of
 * Row.Here.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using VelvoRix.App.Infrastructure;
using VelvoRix.Services;
using VelvoRix.Services.Photos;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Снимок наряда с эскизом для ленты.</summary>
public sealed class PhotoItem
{
    public PhotoItem(PhotoRow row, BitmapImage? thumbnail)
    {
        Row = row;
        Thumbnail = thumbnail;
    }

    public PhotoRow Row { get; }
    public BitmapImage? Thumbnail { get; }
    public string Caption => $"{Row.KindText}, {Row.TakenAt:dd.MM HH:mm}";
    public string Who => Row.Employee;
    public bool IsElsewhere => !Row.Here;
}
