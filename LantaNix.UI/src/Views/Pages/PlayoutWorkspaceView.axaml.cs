using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
namespace LantaNix.UI.Views.Pages;
/// <summary>
/// Uses the workspace dialog gate instead of creating desktop-owned nested windows.
/// </summary>
public partial class PlayoutWorkspaceView : UserControl
{
/// <summary>
/// Pointer movement shorter than this many pixels counts as a click, not a drag, so slight jitter
/// while selecting a row never starts a move.
/// </summary>
private const double DragThreshold = 6;
/// <summary>
/// Origin and id are captured together at press; a drag starts only while both are set.
/// </summary>
private Point? _scheduleDragOrigin;
private string? _scheduleDragEventId;
private Point? _mediaDragOrigin;
private string? _mediaDragRevisionId;
private Point? _graphicsDragOrigin;
private string? _graphicsDragLayerId;
private readonly DispatcherTimer _airClock;
private TopLevel? _keyboardHost;
private PlayoutWorkspaceViewModel? _observedViewModel;
// Below this schedule-table width the seven playlist fields cannot stay readable without horizontal dragging.
internal const double MinimumScheduleTableWidth = 1400;
private Grid? _scheduleRowGrid;
// The header fields, grip, and content must remain aligned independently of separator thickness.
private Rect _lastAlignedRowListBounds;
private bool _scheduleTableHadFocus;
internal const double CompactScheduleToolbarWidth = 840;
private Point? _weekDayDragOrigin;
private string? _weekDayDragDate;
private PlayoutScheduleWeekDayViewModel? _pendingWeekDayOpen;
/// <summary>
/// Set while selection is restored programmatically so selection-change handlers do not treat it as
/// a user edit.
/// </summary>
private bool _restoringScheduleSelection;
/// <summary>
/// Last applied panel layout, kept so an unchanged layout is not reapplied.
/// </summary>
private (bool Stacked, double Width, bool LibraryVisible, bool PreviewVisible)? _schedulePanelLayout;
// Keeps the roster fully readable at 1008 logical px in Win11 200% DPI.
internal const double MinimumScheduleCenterViewport = 600;
}
