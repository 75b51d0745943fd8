/*
 * Code-behind for the playout workspace view that keeps keyboard focus on an operator input,
 * filters shortcut keys, forwards preview refreshes and builds schedule event rows in code.
 * Pointer presses, focus loss, recognised shortcuts and the command box attaching all route to
 * FocusLastOperationInput. That method reads IsScheduleWindowActive on the
 * PlayoutWorkspaceViewModel DataContext to choose between the schedule shortcut input and the
 * command input. Each schedule row gets its own NameScope so its named parts can repeat across
 * rows. Bindings made through WorkspaceBinding resolve #-prefixed element names against the view's
 * own scope to reach the workspace view model, while plain paths such as "Title" or "Event" bind
 * to the row's DataContext.
 */
using System;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia;
using AvaloniaEdit;
using LantaNix.Core.Models.Files;
using LantaNix.Infrastructure.Services;
using LantaNix.UI.Controls;
using LantaNix.UI.Infrastructure.Bindings;
using LantaNix.UI.Views.Dialogs;
using LibVLCSharp.Shared;
using Avalonia.VisualTree;
using LantaNix.UI.ViewModels.Models;
using System.Linq;
using System.ComponentModel.Design;

namespace LantaNix.UI.Views.Pages
{
    public partial class PlayoutWorkspaceView : UserControl
    {
        /// <summary>
        /// Hooks the view's own pointer-press and lost-focus events, so a click in the workspace or
        /// a focus change inside it pulls focus back to the operator input.
        /// </summary>
        public PlayoutWorkspaceView()
        {
            InitializeComponent();
            PointerPressed += InputFocus_OnPointerPressed;
            // LostFocus is a bubbling routed event, so this handler also runs when a child control
            // of the view loses focus, not only the view itself.
            LostFocus += InputFocus_OnLostFocus;
        }

        /// <summary>
        /// Writes a value into the command box found by name in the view's name scope; when no
        /// TextBox named CommandInput is found the call does nothing.
        /// </summary>
        public void SyncCommandInput(string value)
        {
            var textBox = this.FindControl<TextBox>("CommandInput");
            if (textBox != null)
            {
                textBox.Text = value;
            }
        }

        /// <summary>
        /// Asks the preview player host to update playback only when the workspace view model
        /// reports IsRunning; a stopped workspace, a null DataContext or a DataContext of another
        /// type is only logged. Focus returns to the command box after all three branches.
        /// </summary>
        public void RefreshPreviewPlayback()
        {
            Logger.Info("UI Sync", "PlayoutWorkspaceView.RefreshPreviewPlayback called (from CommandInput/PATH update)");
            if (DataContext is ViewModels.Pages.PlayoutWorkspaceViewModel vm)
            {
                Logger.Info("UI Sync", $"DataContext is PlayoutWorkspaceViewModel. IsRunning={vm.IsRunning}, RundownName={vm.RundownName}");
                if (vm.IsRunning)
                {
                    Logger.Info("UI Sync", "PlayoutWorkspaceViewModel.IsRunning is TRUE . Invoking PreviewVlcPlayerHost.UpdatePlayback()");

                    PreviewVlcPlayerHost.UpdatePlayback();
                }
                else
                {
                    Logger.Warning("UI Sync", "PlayoutWorkspaceViewModel.IsRunning is FALSE. Skipping PreviewVlcPlayerHost.UpdatePlayback() to prevent crashes.");
                }
            }
            else if (DataContext != null)
            {
                Logger.Warning("UI Sync", $"DataContext is NOT PlayoutWorkspaceViewModel (Type: {DataContext.GetType().Name}). Skipping playback refresh.");
            }
            else
            {
                Logger.Warning("UI Sync", "DataContext is NULL. Skipping playback refresh.");
            }
            
            CommandInput.Focus();
        }

        /// <summary>
        /// Any pointer press that bubbles up to the view ends by refocusing the input chosen by
        /// FocusLastOperationInput; a press a child control already marked handled does not reach
        /// this handler.
        /// </summary>
        private void InputFocus_OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            FocusLastOperationInput();
        }

        private void InputFocus_OnLostFocus(object? sender, RoutedEventArgs e)
        {
            // Refocuses unless the source is an InputElement with Focusable set to false; the view
            // itself, non-input sources and focusable elements all trigger it. Example: a
            // focusable TextBox elsewhere in the view losing focus sends focus back to the
            // operator input.
            if (e.Source is PlayoutWorkspaceView || e.Source is not InputElement focusedElement || focusedElement.Focusable)
            {
                FocusLastOperationInput();
            }
        }

        /// <summary>
        /// Fixed-command buttons carry their command text in Tag; a non-blank string replaces the
        /// command box text, and a button without such a Tag only refocuses the box.
        /// </summary>
        private void FixedCommand_OnClick(object? sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.Tag is string command &&
                !string.IsNullOrWhiteSpace(command))
            {
                CommandInput.Text = command;
                // The caret moves to the end so further typing appends to the inserted command;
                // the ?? 0 covers a null Text.
                CommandInput.CaretIndex = CommandInput.Text?.Length ?? 0;
            }

            CommandInput.Focus();
        }

        /// <summary>
        /// Closes the playout data context menu by clearing IsOpen, so callers holding the view can
        /// dismiss it.
        /// </summary>
        public void DismissDataContextMenu()
        {
            PlayoutDataContextMenu.IsOpen = false;
        }

        private void PlayoutMainTabs_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // The null check skips the update while the generated ScheduleWorkarea field is still
            // unset.
            if (ScheduleWorkarea is not null)
            {
                // Shows the schedule work area only when the newly added tab is a
                // PlayoutMainTabItem whose Id equals the schedule id; a selection that adds no
                // item, or a non-tab item, compares null against the id and hides it.
                ScheduleWorkarea.IsVisible = e.AddedItems.OfType<PlayoutMainTabItem>().FirstOrDefault()?.Id == PlayoutMainTabIds.Schedule;
            }
        }

        /// <summary>
        /// Recognises the workspace shortcut set and, for a match, refocuses the operator input and
        /// marks the key handled so it stops routing; unmatched keys pass through untouched.
        /// Nothing is handled while DataContext is not the workspace view model. Branches are
        /// checked in order and the first match wins.
        /// </summary>
        private void Workspace_OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (DataContext is not ViewModels.Pages.PlayoutWorkspaceViewModel vm)
            {
                return;
            }

            // Caps Lock is masked out so its state never blocks a match: Control plus Caps Lock
            // becomes plain Control and still matches Ctrl+L.
            var modifiers = e.KeyModifiers & ~KeyModifiers.CapsLock;
            string? binding = null;

            // Return and F9 both map to the same Enter binding, and only when no modifier is held.
            if ((e.Key == Key.Return || e.Key == Key.F9) && modifiers == KeyModifiers.None)
            {
                binding = "Enter";
            }
            else if (e.Key == Key.PageDown && modifiers == KeyModifiers.None)
            {
                binding = "PageDown";
            }
            else if (e.Key == Key.PageDown && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+PageDown";
            }
            else if (e.Key == Key.F10 && modifiers == KeyModifiers.None)
            {
                binding = "F10";
            }
            else if (e.Key == Key.F10 &&
                     (modifiers == KeyModifiers.Control ||
                      modifiers == KeyModifiers.Control ||
                      modifiers == (KeyModifiers.Control | KeyModifiers.Shift) ||
                      modifiers == (KeyModifiers.Meta | KeyModifiers.Control | KeyModifiers.Shift)))
            {
                // Reached for F10 with Control, Control plus Shift, or Meta plus Control plus
                // Shift; all of them collapse into the single Ctrl+F10 binding.
                binding = "Ctrl+F10";
            }
            else if (e.Key == Key.L && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+L";
            }
            else if (e.Key == Key.O && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+O";
            }
            else if (e.Key == Key.D && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+D";
            }
            else if (e.Key == Key.R && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+R";
            }
            else if (e.Key == Key.Z && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+Z";
            }
            else if ((e.Key == Key.Back || (e.Key == Key.Back &&
                      (modifiers == KeyModifiers.Shift ||
                       modifiers == (KeyModifiers.Meta | KeyModifiers.Shift)))) &&
                     modifiers is KeyModifiers.None or KeyModifiers.Shift or (KeyModifiers.Meta | KeyModifiers.Shift))
            {
                // Backspace alone yields Back, while Shift or Meta plus Shift yields Shift+Back;
                // any other modifier combination skips this branch.
                binding = modifiers == KeyModifiers.Shift ||
                          modifiers == (KeyModifiers.Meta | KeyModifiers.Shift)
                    ? "Shift+Back"
                    : "Back";
            }
            else if (e.Key == Key.F8 && modifiers == KeyModifiers.Control)
            {
                binding = "Ctrl+F8";
            }
            else if (e.Key == Key.F8 && modifiers == KeyModifiers.None)
            {
                binding = "F8";
            }
            else if (e.Key == Key.F7 && modifiers == KeyModifiers.None)
            {
                binding = "F7";
            }
            else if (e.Key == Key.F6 && modifiers == KeyModifiers.None)
            {
                binding = "F6";
            }
            else if (e.Key == Key.F2 && modifiers == KeyModifiers.None)
            {
                binding = "F2";
            }
            else if (e.Key == Key.F6 && modifiers == KeyModifiers.Shift)
            {
                binding = "Shift+F6";
            }
            else if (e.Key == Key.F7 && (modifiers == KeyModifiers.Shift || modifiers == (KeyModifiers.Meta | KeyModifiers.Shift)))
            {
                // Shift+F7 also accepts Meta held together with Shift.
                binding = "Shift+F7";
            }
            else if (e.Key == Key.F8 && modifiers == KeyModifiers.Shift)
            {
                binding = "Shift+F8";
            }
            else if (e.Key == Key.F1 && modifiers == KeyModifiers.None)
            {
                binding = "F1";
            }
            else if (e.Key == Key.F5 && (modifiers == KeyModifiers.None || modifiers == KeyModifiers.Shift))
            {
                // F5 matches with or without Shift, both as the single F5 binding.
                binding = "F5";
            }
            else if (e.Key == Key.T && modifiers == KeyModifiers.Shift)
            {
                binding = "Shift+T";
            }
            else if (e.Key == Key.P && modifiers == KeyModifiers.Shift)
            {
                binding = "Shift+P";
            }
            else if (e.Key == Key.H && modifiers == KeyModifiers.Shift)
            {
                binding = "Shift+H";
            }
            else if (e.Key == Key.PageUp && modifiers == KeyModifiers.Shift)
            {
                binding = "Shift+PageUp";
            }
            else if (e.Key == Key.PageUp || e.Key == Key.PageDown)
            {
                // PageUp or PageDown with modifiers not matched above, such as Ctrl+PageUp,
                // returns here and leaves the event unhandled.
                return;
            }

            // A null binding means no branch matched, so the key is left for the focused control.
            if (string.IsNullOrWhiteSpace(binding))
            {
                return;
            }

            // For every recognised shortcut the operator input is refocused before the key is
            // consumed.
            FocusLastOperationInput();
            e.Handled = true;
        }

        private void CommandInput_OnAttached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Queues the focus call on the UI dispatcher instead of calling it inline, so it runs
            // after the current attach notification has returned.
            Dispatcher.UIThread.Post(FocusLastOperationInput);
        }

        /// <summary>
        /// Picks the target from IsScheduleWindowActive: the schedule shortcut input while the
        /// schedule window is active, otherwise the command box. If the chosen control is null
        /// nothing is focused; there is no fallback to the other input.
        /// </summary>
        private void FocusLastOperationInput()
        {
            if (DataContext is not ViewModels.Pages.PlayoutWorkspaceViewModel vm)
            {
                return;
            }

            if (vm.IsScheduleWindowActive)
            {
                if (ScheduleShortcutFocusInput is not null)
                {
                    ScheduleShortcutFocusInput.Focus();
                    return;
                }
            }
            else
            {
                if (CommandInput is not null)
                {
                    CommandInput.Focus();
                    return;
                }
            }
        }

        /// <summary>
        /// Builds one schedule event row as a control tree: an optional boundary note stacked above
        /// a bordered 11-column grid. Plain binding paths read the row's DataContext, while
        /// WorkspaceBinding paths reach the workspace view model, so row commands receive the row's
        /// Event as their parameter.
        /// </summary>
        private Control BuildScheduleEventRow()
        {
            // Each row gets a fresh name scope, so names such as ScheduleRowTitleEditor are
            // registered once per row and do not clash across rows.
            var rowNameScope = new NameScope();

            var addGraphicsItem = new MenuItem();
            BindResource(addGraphicsItem, MenuItem.HeaderProperty, "playoutRowAddBranding");
            // The command comes from the workspace view model and its parameter from the row's
            // Event, so the menu acts on the event this row shows.
            addGraphicsItem.Bind(MenuItem.CommandProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.AddGraphicsForEventCommand"));
            addGraphicsItem.Bind(MenuItem.CommandParameterProperty, new Binding("Event"));

            var root = new StackPanel
            {
                Spacing = 0,
                ContextMenu = new ContextMenu { Items = { addGraphicsItem } }
            };
            // Attaching the scope to the root makes name lookups from inside the row resolve to
            // this row's own parts.
            NameScope.SetNameScope(root, rowNameScope);

            var boundaryNoteText = new TextBlock { TextWrapping = TextWrapping.Wrap };
            boundaryNoteText.Classes.Add("operator-help");
            boundaryNoteText.Bind(TextBlock.TextProperty, new Binding("BoundaryNoteText"));

            var boundaryNote = new Border
            {
                Margin = new Thickness(0, 2, 0, 2),
                HorizontalAlignment = HorizontalAlignment.Left,
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(17, 3, 17, 3),
                Child = boundaryNoteText
            };
            boundaryNote.Bind(IsVisibleProperty, new Binding("HasBoundaryNote"));
            // MaxWidth follows the width of the view's ScheduleCenterColumn, so the wrapped note
            // never grows wider than that column.
            boundaryNote.Bind(MaxWidthProperty, WorkspaceBinding("#ScheduleCenterColumn.Bounds.Width"));
            BindResource(boundaryNote, Border.BackgroundProperty, "SectionBg");
            root.Children.Add(boundaryNote);

            var rowGrid = Named(rowNameScope, new Grid { ColumnSpacing = 8 }, "ScheduleEventRowGrid");
            // Columns in order: 6 px severity strip, 88 planned start, 74 estimated start, 150
            // actual, title 2* (min 360), source 2.4* (min 140), 90 duration, trigger and block
            // 1.2* each (min 120), 40 indicators, 92 actions. Example: with 1360 px left for star
            // columns, 6.8 stars give 200 px per star, so title 400, source 480, trigger and block
            // 240 each.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(6, GridUnitType.Pixel));
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(88, GridUnitType.Pixel));
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(74, GridUnitType.Pixel));
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(150, GridUnitType.Pixel));
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(2, GridUnitType.Star) { MinWidth = 360 });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(2.4, GridUnitType.Star) { MinWidth = 140 });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(90, GridUnitType.Pixel));
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(1.2, GridUnitType.Star) { MinWidth = 120 });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(1.2, GridUnitType.Star) { MinWidth = 120 });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(40, GridUnitType.Pixel));
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition(92, GridUnitType.Pixel));

            var row = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(0, 3, 0, 3),
                Child = rowGrid
            };
            row.Classes.Add("schedule-row");
            // BindClass toggles each style class from its boolean, so row styles can key on the
            // on-air, next, protected and played states, which may be set together.
            row.BindClass("on-air", new Binding("IsOnAir"), null);
            row.BindClass("next", new Binding("IsNext"), null);
            row.BindClass("protected", new Binding("IsProtected"), null);
            row.BindClass("played", new Binding("IsPlayed"), null);
            root.Children.Add(row);

            var severityBadge = new StatusBadge
            {
                Width = 6,
                MinWidth = 6,
                Padding = new Thickness(0),
                Text = string.Empty
            };
            severityBadge.Bind(StatusBadge.ToneProperty, new Binding("SeverityTone"));
            var playHead = new Border { Width = 6, CornerRadius = new CornerRadius(2) };
            playHead.Classes.Add("play-head");
            // The severity badge and the play-head strip overlap inside one Panel; with no
            // Grid.Column set, that panel lands in the 6 px column 0.
            rowGrid.Children.Add(new Panel { Children = { severityBadge, playHead } });

            // The on-air and protected marks show only while their row flags are true, each
            // coloured from a theme brush resource.
            var onAirMark = CreateRowIcon("IconPlay", 10, "IsOnAir", "LogErrorBrush");
            onAirMark.Classes.Add("play-head-mark");
            BindResource(onAirMark, ToolTip.TipProperty, "playoutRowOnAir");

            var protectedMark = CreateRowIcon("IconLock", 10, "IsProtected", "TextMuted");
            protectedMark.Classes.Add("protected-mark");
            BindResource(protectedMark, ToolTip.TipProperty, "playoutRowProtectedHint");

            var plannedStart = CreateRowText("PlannedStartText", monospace: true);
            plannedStart.VerticalAlignment = VerticalAlignment.Center;

            var startColumn = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { onAirMark, protectedMark, plannedStart }
            };
            Grid.SetColumn(startColumn, 1);
            rowGrid.Children.Add(startColumn);

            var estimatedStart = CreateRowText("EstimatedStartText", monospace: true);
            estimatedStart.FontWeight = FontWeight.SemiBold;
            estimatedStart.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(estimatedStart, 2);
            rowGrid.Children.Add(estimatedStart);

            var actualText = CreateRowText("ActualText", monospace: true);
            actualText.VerticalAlignment = VerticalAlignment.Center;
            BindResource(actualText, TextBlock.ForegroundProperty, "TextSecondary");
            Grid.SetColumn(actualText, 3);
            rowGrid.Children.Add(actualText);

            var nextBadge = new StatusBadge { Tone = "Warning" };
            nextBadge.Classes.Add("next-mark");
            BindResource(nextBadge, StatusBadge.TextProperty, "playoutRowNext");
            nextBadge.Bind(IsVisibleProperty, new Binding("IsNext"));

            var hardTimeBadge = new StatusBadge { Tone = "Info" };
            // In the title grid (Auto,Auto,*) the Next badge takes column 0 by default, the
            // hard-time badge column 1, and the title text and editor overlap in column 2.
            Grid.SetColumn(hardTimeBadge, 1);
            BindResource(hardTimeBadge, StatusBadge.TextProperty, "playoutHardTimeMark");
            hardTimeBadge.Bind(IsVisibleProperty, new Binding("IsHardTime"));

            var titleText = Named(rowNameScope, new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            }, "ScheduleRowTitleText");
            Grid.SetColumn(titleText, 2);
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.Bind(ToolTip.TipProperty, new Binding("Title"));
            // Title text and title editor share one cell and swap through IsShowingTitle and
            // IsEditingTitle; a double tap on the text goes to ScheduleInlineTitle_OnDoubleTapped.
            titleText.Bind(IsVisibleProperty, new Binding("IsShowingTitle"));
            titleText.DoubleTapped += ScheduleInlineTitle_OnDoubleTapped;

            var titleEditor = Named(rowNameScope, new TextBox
            {
                MinWidth = 0,
                MaxLength = 160,
                Padding = new Thickness(5, 1, 5, 1)
            }, "ScheduleRowTitleEditor");
            Grid.SetColumn(titleEditor, 2);
            // The editor turns read-only while the workspace's inline-commit command reports
            // IsRunning, so its text cannot change while a commit runs.
            titleEditor.Bind(TextBox.IsReadOnlyProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.CommitScheduleInlineEditCommand.IsRunning"));
            BindResource(titleEditor, TextBox.FontSizeProperty, "PlayoutFontS");
            // Two-way binding to the workspace's single ScheduleInlineEditText; the duration
            // editor binds the same property, and each editor is visible only under its own row
            // flag.
            titleEditor.Bind(TextBox.TextProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.ScheduleInlineEditText", BindingMode.TwoWay));
            titleEditor.Bind(IsVisibleProperty, new Binding("IsEditingTitle"));
            AttachInlineEditorHandlers(titleEditor);

            var titleColumn = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
                ColumnSpacing = 5,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { nextBadge, hardTimeBadge, titleText, titleEditor }
            };
            Grid.SetColumn(titleColumn, 4);
            rowGrid.Children.Add(titleColumn);

            var sourceText = Named(rowNameScope, CreateRowText("SourceText"), "ScheduleRowSourceText");
            Grid.SetColumn(sourceText, 5);
            sourceText.TextTrimming = TextTrimming.CharacterEllipsis;
            sourceText.VerticalAlignment = VerticalAlignment.Center;
            BindResource(sourceText, TextBlock.ForegroundProperty, "TextMuted");
            // Source text appears only when IsSourceDistinct is true; the tooltip keeps the full
            // text reachable when the cell trims it.
            sourceText.Bind(IsVisibleProperty, new Binding("IsSourceDistinct"));
            sourceText.Bind(ToolTip.TipProperty, new Binding("SourceText"));
            rowGrid.Children.Add(sourceText);

            var durationText = Named(rowNameScope, CreateRowText("DurationText", monospace: true), "ScheduleRowDurationText");
            durationText.Bind(IsVisibleProperty, new Binding("IsShowingDuration"));
            durationText.DoubleTapped += ScheduleInlineDuration_OnDoubleTapped;

            var durationEditor = Named(rowNameScope, new TimecodeBox { Padding = new Thickness(5, 1, 5, 1) }, "ScheduleRowDurationEditor");
            durationEditor.Bind(TextBox.IsReadOnlyProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.CommitScheduleInlineEditCommand.IsRunning"));
            BindResource(durationEditor, TextBox.FontSizeProperty, "PlayoutFontS");
            // The timecode editor takes its frame rate from the active schedule, read from the
            // workspace view model.
            durationEditor.Bind(TimecodeBox.FramesPerSecondProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.ActiveScheduleFramesPerSecond"));
            durationEditor.Bind(TextBox.TextProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.ScheduleInlineEditText", BindingMode.TwoWay));
            durationEditor.Bind(IsVisibleProperty, new Binding("IsEditingDuration"));
            AttachInlineEditorHandlers(durationEditor);

            var inOutText = new TextBlock();
            inOutText.Classes.Add("operator-help");
            inOutText.Bind(TextBlock.TextProperty, new Binding("InOutText"));

            var durationColumn = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { durationText, durationEditor, inOutText }
            };
            Grid.SetColumn(durationColumn, 6);
            rowGrid.Children.Add(durationColumn);

            // All five kind glyphs stack in one 12 px panel; each shows only while its kind flag
            // is true, and the panel tooltip gives the kind text.
            var kindGlyph = new Panel
            {
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    CreateKindGlyph("IconAntenna", "IsLiveKind", "LogErrorBrush"),
                    CreateKindGlyph("IconFilm", "IsFileKind", "PrimaryBrush"),
                    CreateKindGlyph("IconSlate", "IsSlateKind", "TextMuted"),
                    CreateKindGlyph("IconFiller", "IsFillerKind", "TextMuted"),
                    CreateKindGlyph("IconStill", "IsStillKind", "StatusActiveBrush")
                }
            };
            kindGlyph.Bind(ToolTip.TipProperty, new Binding("KindText"));

            var triggerText = Named(rowNameScope, CreateRowText("TriggerText"), "ScheduleRowTriggerText");
            triggerText.TextTrimming = TextTrimming.CharacterEllipsis;
            triggerText.Bind(ToolTip.TipProperty, new Binding("TriggerText"));

            var kindText = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            kindText.Classes.Add("operator-help");
            kindText.Bind(TextBlock.TextProperty, new Binding("KindText"));
            kindText.Bind(ToolTip.TipProperty, new Binding("KindText"));

            var triggerStack = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { triggerText, kindText }
            };
            Grid.SetColumn(triggerStack, 1);

            var triggerColumn = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { kindGlyph, triggerStack }
            };
            Grid.SetColumn(triggerColumn, 7);
            rowGrid.Children.Add(triggerColumn);

            var blockText = Named(rowNameScope, CreateRowText("BlockName"), "ScheduleRowBlockText");
            Grid.SetColumn(blockText, 8);
            blockText.TextTrimming = TextTrimming.CharacterEllipsis;
            blockText.VerticalAlignment = VerticalAlignment.Center;
            BindResource(blockText, TextBlock.ForegroundProperty, "TextSecondary");
            rowGrid.Children.Add(blockText);

            var indicatorsText = CreateRowText("IndicatorsText", monospace: true);
            indicatorsText.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(indicatorsText, 9);
            rowGrid.Children.Add(indicatorsText);

            var issueCountText = CreateRowText("IssueCountText");
            issueCountText.Bind(IsVisibleProperty, new Binding("HasIssues"));
            BindResource(issueCountText, TextBlock.ForegroundProperty, "LogWarningBrush");

            // Move buttons are enabled per row by CanMoveEarlier or CanMoveLater but shown only
            // while the workspace allows schedule edits; the edit button has neither binding and
            // is always shown.
            var moveEarlierButton = CreateRowActionButton(
                "#PlayoutWorkspaceRoot.DataContext.MoveScheduleEventEarlierCommand",
                "playoutMoveEarlier",
                CreateRowIcon("IconArrowUp", 12),
                new Thickness(5, 1, 5, 1));
            moveEarlierButton.Classes.Add("row-move-earlier");
            moveEarlierButton.Bind(IsEnabledProperty, new Binding("CanMoveEarlier"));
            moveEarlierButton.Bind(IsVisibleProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.CanEditSchedule"));

            var moveLaterButton = CreateRowActionButton(
                "#PlayoutWorkspaceRoot.DataContext.MoveScheduleEventLaterCommand",
                "playoutMoveLater",
                CreateRowIcon("IconArrowDown", 12),
                new Thickness(5, 1, 5, 1));
            moveLaterButton.Classes.Add("row-move-later");
            moveLaterButton.Bind(IsEnabledProperty, new Binding("CanMoveLater"));
            moveLaterButton.Bind(IsVisibleProperty, WorkspaceBinding("#PlayoutWorkspaceRoot.DataContext.CanEditSchedule"));

            var editButton = CreateRowActionButton(
                "#PlayoutWorkspaceRoot.DataContext.EditScheduleEventCommand",
                "playoutEdit",
                CreateRowIcon("IconSettings", 11),
                new Thickness(6, 2, 6, 2));

            var actionColumn = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center,
                Children = { issueCountText, moveEarlierButton, moveLaterButton, editButton }
            };
            Grid.SetColumn(actionColumn, 10);
            rowGrid.Children.Add(actionColumn);

            return root;
        }

        /// <summary>
        /// Builds a binding whose #-prefixed element names resolve in this view's name scope rather
        /// than the row's own scope. Example: "#PlayoutWorkspaceRoot.DataContext.X" finds the
        /// element named PlayoutWorkspaceRoot and reads X from its DataContext. The scope is held
        /// through a WeakReference, which does not keep it alive by itself.
        /// </summary>
        private Binding WorkspaceBinding(string path, BindingMode mode = BindingMode.Default)
        {
            return new Binding(path, mode)
            {
                NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
            };
        }

        /// <summary>
        /// Sets the control's Name and registers it in the given scope, returning the control so
        /// creating and naming fit in one expression.
        /// </summary>
        private static T Named<T>(INameScope scope, T control, string name) where T : Control
        {
            control.Name = name;
            scope.Register(name, control);
            return control;
        }

        /// <summary>
        /// Binds the property to a resource observable instead of a one-off lookup, so the value
        /// follows later changes to that resource key.
        /// </summary>
        private static void BindResource(Control control, AvaloniaProperty property, string key)
        {
            control.Bind(property, control.GetResourceObservable(key));
        }

        /// <summary>
        /// Creates text bound to a row property at the PlayoutFontS size; monospace switches to
        /// Consolas so time values line up digit for digit across rows.
        /// </summary>
        private static TextBlock CreateRowText(string textPath, bool monospace = false)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(textPath));
            if (monospace)
            {
                text.FontFamily = new FontFamily("Consolas");
            }

            BindResource(text, TextBlock.FontSizeProperty, "PlayoutFontS");
            return text;
        }

        /// <summary>
        /// Unlike BindResource, the geometry is read once from this view's resources when the icon
        /// is made, and a missing or non-Geometry resource leaves Data null. The visibility binding
        /// and foreground brush are optional and skipped when their argument is null.
        /// </summary>
        private PathIcon CreateRowIcon(string iconKey, double size, string? visibilityPath = null, string? foregroundKey = null)
        {
            var icon = new PathIcon
            {
                Data = this.FindResource(iconKey) as Geometry,
                Width = size,
                Height = size
            };

            if (visibilityPath is not null)
            {
                icon.Bind(IsVisibleProperty, new Binding(visibilityPath));
            }

            if (foregroundKey is not null)
            {
                BindResource(icon, PathIcon.ForegroundProperty, foregroundKey);
            }

            return icon;
        }

        /// <summary>
        /// Makes a row icon at the fixed 12 px glyph size, tagged with the kind-glyph class for
        /// styling.
        /// </summary>
        private PathIcon CreateKindGlyph(string iconKey, string visibilityPath, string foregroundKey)
        {
            var glyph = CreateRowIcon(iconKey, 12, visibilityPath, foregroundKey);
            glyph.Classes.Add("kind-glyph");
            return glyph;
        }

        /// <summary>
        /// Makes an icon button whose command comes from the workspace view model through
        /// WorkspaceBinding and whose parameter is the row's Event, with a resource-backed tooltip.
        /// </summary>
        private Button CreateRowActionButton(string commandPath, string toolTipKey, PathIcon icon, Thickness padding)
        {
            var button = new Button
            {
                Padding = padding,
                Content = icon
            };
            button.Bind(Button.CommandProperty, WorkspaceBinding(commandPath));
            button.Bind(Button.CommandParameterProperty, new Binding("Event"));
            BindResource(button, ToolTip.TipProperty, toolTipKey);
            return button;
        }

        /// <summary>
        /// Wires the shared inline-editor handlers for attach, key presses and focus loss; the
        /// title and duration editors both pass through here, so they respond alike.
        /// </summary>
        private void AttachInlineEditorHandlers(TextBox editor)
        {
            editor.AttachedToVisualTree += ScheduleInlineEditor_OnAttached;
            editor.KeyDown += ScheduleInlineEditor_OnKeyDown;
            editor.LostFocus += ScheduleInlineEditor_OnLostFocus;
        }
    }
}
