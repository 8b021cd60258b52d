/*
 * Tracks the scanned marking codes for one part against the number of pieces needed. Add, Remove
 * and Clear change Codes and then raise change notices for CountText and IsFull, which are derived
 * from Codes and would not otherwise refresh in the view.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelvoRix.App.ViewModels;

/// <summary>Одна деталь в экране выдачи с маркировкой: сколько штук из скольких.</summary>
public sealed partial class MarkedPartView : ObservableObject
{
    public MarkedPartView(int partId, string name, int pieces, string gtin)
    {
        PartId = partId;
        Name = name;
        Pieces = pieces;
        Gtin = gtin;
    }

    public int PartId { get; }
    public string Name { get; }
    public int Pieces { get; }
    public string Gtin { get; set; }
    public ObservableCollection<string> Codes { get; } = [];

    public string CountText => $"{Codes.Count} из {Pieces}";
    /// <summary>
    /// Uses &gt;= so a part with more codes than pieces still reads as full.
    /// </summary>
    public bool IsFull => Codes.Count >= Pieces;

    internal void Add(string code) { Codes.Add(code); OnPropertyChanged(nameof(CountText)); OnPropertyChanged(nameof(IsFull)); }
    internal void Remove(string code) { Codes.Remove(code); OnPropertyChanged(nameof(CountText)); OnPropertyChanged(nameof(IsFull)); }

    [RelayCommand]
    private void Clear()
    {
        Codes.Clear();
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsFull));
    }
}
