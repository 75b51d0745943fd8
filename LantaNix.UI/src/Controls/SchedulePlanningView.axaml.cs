/*
 * Defines three schedule day segment kinds: Event, Gap and Overlap.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using LantaNix.Playout.Domain;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Controls;

public enum ScheduleDaySegmentKind
{
    Event,
    Gap,
    Overlap
}
