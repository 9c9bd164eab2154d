using System.ComponentModel;
using UsbPortMap.Services;

namespace UsbPortMap.Model;

public enum DiffStatus { Ok, Changed, Missing, New, Conflict }

/// <summary>Eine Zeile im Reiter „Vergleich“.</summary>
public sealed class CompareItem : INotifyPropertyChanged
{
    private bool _selected;

    public string Category { get; init; } = "";
    public DiffStatus Status { get; set; }
    public string Device { get; init; } = "";
    public string? Before { get; init; }
    public string? Now { get; init; }
    public string ActionText { get; set; } = "";
    public List<IRestoreAction> Actions { get; } = [];
    public bool CanRestore => Actions.Count > 0 && Status != DiffStatus.Conflict;

    /// <summary>The grid's checkbox and "Alle/Keine auswählen" both set this, so it notifies.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
