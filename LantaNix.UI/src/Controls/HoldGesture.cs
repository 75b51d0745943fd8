namespace LantaNix.UI.Controls;

/// <summary>
/// The press-and-hold rule behind <see cref="HoldButton"/>: a press completes once it has been held
/// for the whole duration, and a release before that cancels it.
/// </summary>
public sealed class HoldGesture(TimeSpan duration)
{
    private DateTimeOffset? _pressedAt;

    public bool IsPressed => _pressedAt is not null;

    public void Press(DateTimeOffset now) => _pressedAt = now;

    /// <summary>Fraction of the hold reached at <paramref name="now"/>, 0 when not pressed.</summary>
    public double ProgressAt(DateTimeOffset now) => _pressedAt is { } at
        ? duration <= TimeSpan.Zero ? 1 : Math.Clamp((now - at) / duration, 0, 1)
        : 0;

    public bool TryComplete(DateTimeOffset now) => _pressedAt is { } at && now - at >= duration;

    /// <summary>Ends the press; true when it had been held long enough.</summary>
    public bool Release(DateTimeOffset now)
    {
        var completed = TryComplete(now);
        _pressedAt = null;
        return completed;
    }
}
