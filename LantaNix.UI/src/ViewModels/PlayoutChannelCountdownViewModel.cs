/*
 * Keeps one channel's countdown label. Rebase stores a position snapshot and refreshes at once.
 * Tick, called with the current time, projects that snapshot through PlayoutPositionClock and
 * shows the remaining time behind a leading minus sign.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LantaNix.UI.ViewModels;

public sealed partial class PlayoutChannelCountdownViewModel : ObservableObject
{
    [ObservableProperty] private string _text = string.Empty;
    [ObservableProperty] private bool _isVisible;

    public PlayoutPositionBase? Position { get; private set; }

    public void Rebase(PlayoutPositionBase position, DateTimeOffset now)
    {
        Position = position;
        Tick(now);
    }

    public void Tick(DateTimeOffset now)
    {
        // The label is hidden and cleared when there is no snapshot or the item has no frames, for
        // example start 100 and end 100, so a zero-length item never shows a countdown.
        if (Position is null || Position.EndFrameExclusive <= Position.StartFrame)
        {
            IsVisible = false;
            Text = string.Empty;
            return;
        }
        var reading = PlayoutPositionClock.Read(Position, now);
        Text = "−" + reading.RemainingClock;
        IsVisible = true;
    }
}
