using System.ComponentModel;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Calretia.Launcher.Models;

/// <summary>
/// One playable fighter of the roster dock. The portrait is loaded from
/// Assets/Fighters/&lt;Id&gt;.png on first use.
/// </summary>
public sealed class FighterProfile : INotifyPropertyChanged
{
    public static IReadOnlyList<FighterProfile> Roster { get; } = new[]
    {
        new FighterProfile
        {
            Id = "celesti", IndexCode = "01", Name = "CELESTI", Title = "Astral Crystal Parasol",
            WatermarkIndex = "01", Speed = 8, Defense = 5, Recovery = 8, Designation = "F-01 // ASTRAL",
        },
        new FighterProfile
        {
            Id = "nyxar", IndexCode = "02", Name = "NYXAR", Title = "Abyssal Tide Reaver",
            WatermarkIndex = "02", Speed = 6, Defense = 8, Recovery = 5, Designation = "F-02 // ABYSS",
        },
    };

    private bool _isSelected;
    private Bitmap? _portrait;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Id { get; init; } = string.Empty;
    public string IndexCode { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string WatermarkIndex { get; init; } = string.Empty;
    public int Speed { get; init; }
    public int Defense { get; init; }
    public int Recovery { get; init; }
    public string Designation { get; init; } = string.Empty;

    public Bitmap Portrait => _portrait ??=
        new Bitmap(AssetLoader.Open(new Uri($"avares://CALRETIALauncher/Assets/Fighters/{Id}.png")));

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
