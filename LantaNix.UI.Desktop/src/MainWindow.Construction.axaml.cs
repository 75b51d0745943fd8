/*
 * Sets up the main window by finding a MainViewModel, either from the DataContext or from the
 * app's service provider, and then connecting it to this window. Only when a view model is found
 * does it apply the theme, set the title, and hook the view model's events and callbacks to window
 * dialogs, drag-and-drop, item templates and the player view. It tracks the active screen-capture
 * module by watching changes to the module collection. The workspace pointer handlers focus the
 * floating preview window. Construction ends by starting the hub client, which a flag lets happen
 * at most once.
 */
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.Core.Abstractions.Configuration;
using LantaNix.Core.Abstractions.Models;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Core.Configuration;
using LantaNix.Core.Services;
using LantaNix.Hub.Client;
using LantaNix.Modules.Sdk;
using LantaNix.UI;
using LantaNix.UI.Controls;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;
using LantaNix.Update;
using LibVLCSharp.Avalonia;
using Microsoft.Extensions.DependencyInjection;
namespace LantaNix.UI.Desktop;

public partial class MainWindow : Window
{
    private sealed record MoveToGroupRequest(ModuleModel Module, ModuleModel Group);

    public MainWindow()
    {
        InitializeComponent();
        KeyDown += OnKeyDown;
        Closed += OnClosed;

        // If neither source yields a view model, only the key and close handlers are attached and
        // the rest of the setup is skipped.
        var vm = DataContext as MainViewModel
            ?? (Application.Current as App)?.Services?.GetService(typeof(MainViewModel)) as MainViewModel;

        if (vm != null)
        {
            DataContext = vm;
            ApplyTheme(vm.SettingsVm.Settings.Theme);

            var appVersion = typeof(App).Assembly.GetName().Version?.ToString() ?? "";
            Title = $"LantaNix{(string.IsNullOrEmpty(appVersion) ? "" : " " + appVersion)} - {System.Runtime.InteropServices.RuntimeInformation.OSDescription}";

            _logger = (Application.Current as App)?.Services?.GetService(typeof(ILoggerService)) as ILoggerService;

            // When several screen-capture modules are added together, the last one becomes active.
            // Actions other than Add and Remove, such as Reset, leave the active module unchanged.
            vm.Items.Modules.CollectionChanged += (s2, e2) =>
            {
                if (e2.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e2.NewItems != null)
                {
                    foreach (ModuleModel add in e2.NewItems)
                    {
                        if (add.Type == "screen capture") SetActiveScreenModule(add);
                    }
                }
                else if (e2.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e2.OldItems != null)
                {
                    foreach (ModuleModel rem in e2.OldItems)
                    {
                        // A removal clears the active module only when the removed item is that
                        // module.
                        if (_activeScreenModule == rem) SetActiveScreenModule(null);
                    }
                }
            };

            vm.UpdatePromptRequested += () =>
            {
                // Posting queues the update window on the UI thread no matter which thread raises
                // the event.
                Dispatcher.UIThread.Post(() => ShowUpdateWindow(vm));
            };

            // This covers an update found before this handler was attached.
            if (vm.IsUpdateAvailable)
            {
                ShowUpdateWindow(vm);
            }
            if (vm is not null)
            {
                // Keeps the preview button in step with the player's playing state.
                vm.PlayerVm.PropertyChanged += (s, args) =>
                {
                    if (args.PropertyName == nameof(PlayerViewModel.IsPlaying))
                        UpdatePreviewButton(vm.PlayerVm.IsPlaying);
                };
            }

            Opened += OnFirstOpenedShowAuth;
            vm.PaywallRequested += ShowModuleLimitPaywall;
            vm.PropertyChanged += OnViewModelPropertyChanged;
            vm.ConfirmRestore = ConfirmSnapshotRestoreAsync;
            vm.ConfirmUpdateStop = ConfirmDeveloperUpdateAsync;
            vm.ReplaceAddressesRequested += OpenReplaceAddressesDialog;
            vm.Monitoring.CopyToClipboard = CopyToClipboard;
            vm.Monitoring.SystemMonitor = Program.Services?.GetService<LantaNix.Core.Abstractions.Platform.ISystemMonitor>();
            AddHandler(TranscoderView.TemplateRequestedEvent, OnTemplateRequested);
            ModuleItemsControl.AddHandler(Avalonia.Input.DragDrop.DragOverEvent, ModuleList_DragOver);
            ModuleItemsControl.AddHandler(Avalonia.Input.DragDrop.DropEvent, ModuleList_Drop);
            // The data argument is ignored, so every output line comes from
            // BuildProcessOutputLine.
            ProcessOutputList.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => BuildProcessOutputLine());
            vm.ProcessOutput.EntryAdded += ScrollProcessOutputToEnd;
            ScheduledRestartUnitBox.ItemTemplate = CreateTimeUnitTemplate();
            WirePlayoutMovingPreview(vm);
            InitPlayerVideoView(vm);
            // The hub starts last, after every handler and callback above has been attached.
            EnsureHubStarted();
        }
    }

    private bool _earlyHubStarted;
    private ModuleModel? _activeScreenModule;
    /// <summary>
    /// This is evaluated on every access and falls back to the service provider whenever the
    /// DataContext is not a MainViewModel.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel
        ?? (Application.Current as App)?.Services?.GetService(typeof(MainViewModel)) as MainViewModel;

    private void OnItemsSurfacePointerMoved(object? sender, PointerEventArgs e)
    {
        var workspace = this.FindControl<Border>("ModuleWorkspaceSurface");
        var window = this.FindControl<Border>("FloatingModulesWindow");
        if (workspace is null || window is null) return;
        // The preview gets focus only while the pointer is over the zoomable part of the
        // workspace.
        if (ZoomableSurfaceBehavior.IsPointerOverZoomableSurface(workspace, e)) FocusPreview(window);
    }

    private void OnItemsSurfacePressed(object? sender, PointerPressedEventArgs e)
    {
        var workspace = this.FindControl<Border>("ModuleWorkspaceSurface");
        var window = this.FindControl<Border>("FloatingModulesWindow");
        if (workspace is null || window is null) return;
        if (ZoomableSurfaceBehavior.IsPointerOverZoomableSurface(workspace, e)) FocusPreview(window);

        // Left-clicking empty workspace only clears the module selection while the transcoder
        // workspace is shown.
        if (DataContext is not MainViewModel vm || !vm.IsTranscoderWorkspace) return;
        // Other buttons, such as a right-click, keep the current selection.
        if (e.GetCurrentPoint(workspace).Properties.IsLeftButtonPressed) vm.SelectedModule = null;
    }

    private ILoggerService? _logger;
    public void EnsureHubStarted()
    {
        if (_earlyHubStarted) return;
        // The flag is set before the view model and services are checked, so a call that finds
        // neither is never retried.
        _earlyHubStarted = true;

        var vm = ViewModel;
        if (vm is null) return;
        if (Program.Services is { } services) ConnectHubClient(vm, services);
    }
    /// <summary>
    /// Hands the theme to the App and does nothing when there is no current application.
    /// </summary>
    public void ApplyTheme(string theme)
    {
        ((App?)Application.Current)?.ApplyTheme(theme);
    }

}
