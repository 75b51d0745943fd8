/*
 * Drives the UI's pages and module forms in the headless application. Each test builds a view over
 * a view model or a ModuleModel, shows it in a window, and flushes the dispatcher. It then checks
 * the visible controls and what the view writes back into settings or module config. ViewTests
 * gives each instance its own temporary data folder for the JSON configuration store and deletes
 * it in Dispose. Because xUnit makes a fresh instance per test, stored settings never leak between
 * tests. The form tests check that values flow both ways between config keys and their controls.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Markup.Xaml.Styling;
using LantaNix.Core.Configuration;
using LantaNix.Modules.Sdk;
using LantaNix.UI.ViewModels;
using LantaNix.UI.Views.Components.Modules;
using LantaNix.UI.Views.Pages;

namespace LantaNix.UI.Tests;

public class ViewTests : IDisposable
{
    /// <summary>
    /// A GUID in N format (32 hex digits, no dashes) keeps the folder unique per test instance;
    /// Dispose checks that it exists, since a test need not create it.
    /// </summary>
    private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "lantanix-ui-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dataPath)) Directory.Delete(_dataPath, true);
    }

    /// <summary>
    /// Runs pending dispatcher jobs after showing the window, so that queued bindings, templates
    /// and layout have been applied before the caller inspects controls.
    /// </summary>
    private static Window Show(Control content)
    {
        var window = new Window { Content = content, Width = 900, Height = 700 };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void Base_strings_load_and_a_language_overlay_keeps_them()
    {
        // These values come from the base dictionary merged in TestApp; the "?" fallback would
        // show if a key were missing.
        Assert.Equal("Save", Localization.Get("uiSave", "?"));
        Assert.Equal("Enter a port from 1 to 65535.", Localization.Get("validationPort", "?"));

        var app = Avalonia.Application.Current!;
        // Merges the Ukrainian overlay over the base dictionary and refreshes the snapshot; the
        // assertion expects uiSave to still read Save afterwards.
        app.Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI"))
        {
            Source = new Uri("avares://LantaNix.UI/Resources/Localization/lang.uk-UA.axaml")
        });
        Localization.RefreshSnapshot();

        Assert.Equal("Save", Localization.Get("uiSave", "?"));
    }

    [AvaloniaFact]
    public void Settings_view_shows_only_the_selected_tab_and_asks_for_the_licence_for_statistics()
    {
        var vm = new SettingsViewModel(new JsonConfigurationStore(_dataPath), new NoBackups(), new NoWebhooks(), new UnlicensedAuth(), new QuietLogger());
        string? paywall = null;
        // Records the title passed when the view model asks for the paywall; it stays null unless
        // a locked tab is chosen.
        vm.PaywallRequested = title => paywall = title;
        var view = new SettingsView { DataContext = vm };
        Show(view);

        // Only the panel for SelectedTab is visible, and only its button carries the active class.
        Assert.True(view.FindControl<StackPanel>("TabMain")!.IsVisible);
        Assert.False(view.FindControl<StackPanel>("TabLogs")!.IsVisible);
        Assert.Contains("active", view.FindControl<Button>("BtnMain")!.Classes);

        vm.SelectTabCommand.Execute("Logs");

        Assert.True(view.FindControl<StackPanel>("TabLogs")!.IsVisible);
        Assert.False(view.FindControl<StackPanel>("TabMain")!.IsVisible);
        Assert.Contains("active", view.FindControl<Button>("BtnLogs")!.Classes);
        Assert.DoesNotContain("active", view.FindControl<Button>("BtnMain")!.Classes);

        // With UnlicensedAuth, choosing Statistics raises the paywall instead of switching, so
        // SelectedTab stays on Logs.
        vm.SelectTabCommand.Execute("Statistics");

        Assert.NotNull(paywall);
        Assert.Equal("Logs", vm.SelectedTab);
    }

    [AvaloniaFact]
    public void Settings_view_language_choice_is_kept_in_the_settings_but_not_rewritten_on_open()
    {
        var store = new JsonConfigurationStore(_dataPath);
        // Stores uk-UA before the view model is built, so the view opens with that language
        // already selected.
        var settings = store.LoadSettings();
        settings.Language = "uk-UA";
        store.SaveSettings(settings);
        var vm = new SettingsViewModel(store, new NoBackups(), new NoWebhooks(), new UnlicensedAuth(), new QuietLogger());
        var view = new SettingsView { DataContext = vm };
        Show(view);
        var combo = view.FindControl<ComboBox>("LanguageCombo")!;

        Assert.Equal("uk-UA", (combo.SelectedItem as ComboBoxItem)?.Tag);

        // Index 0 is expected to be the item tagged en; changing the selection updates
        // vm.Settings.Language.
        combo.SelectedIndex = 0;

        Assert.Equal("en", vm.Settings.Language);
    }

    [AvaloniaFact]
    public void Auth_view_activates_on_enter_and_shows_the_refusal()
    {
        var auth = new UnlicensedAuth();
        var vm = new AuthViewModel(auth) { Password = "ABCD-EFGH" };
        var view = new AuthView { DataContext = vm };
        var window = Show(view);
        // Focuses the first TextBox in the view so that the Enter key press reaches the password
        // field.
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view).OfType<TextBox>().First().Focus();

        // Enter is expected to cause exactly one activation attempt; UnlicensedAuth counts it and
        // refuses, and the view model shows this as an error with non-empty text.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, "\r");

        Assert.Equal(1, auth.Attempts);
        Assert.True(vm.IsError);
        Assert.False(vm.IsAuthenticated);
        Assert.NotEqual("", vm.ErrorText);
    }

    [AvaloniaFact]
    public void Relay_view_imports_pasted_urls_once_and_stores_them_for_the_module()
    {
        var module = new ModuleModel { Type = "relay", Name = "Relay" };
        // Seeds one stored output so the import can be checked for skipping URLs that are already
        // present.
        module.SetConfig("Outputs", "[{\"url\":\"rtmp://a.example/live/key1\",\"enabled\":true,\"format\":\"flv\"}]");
        var view = new RelayView { DataContext = module };
        Show(view);

        // Five lines: a path-like line, the stored RTMP URL, the same SRT URL twice, and text that
        // is not a URL. Only the SRT URL is expected to be added, once, after the stored one.
        view.ImportBox.Text = "/osc/ignored 1\nrtmp://a.example/live/key1\nsrt://b.example:9000\nsrt://b.example:9000\nnot a url";
        view.ImportOutputs();

        Assert.Equal(["rtmp://a.example/live/key1", "srt://b.example:9000"], view.Outputs.Select(o => o.Url));
        // The import also serialises the outputs back into the module's Outputs config as JSON
        // with url and enabled fields.
        var stored = module.GetConfig("Outputs", "");
        Assert.Contains("\"url\":\"srt://b.example:9000\"", stored);
        Assert.Contains("\"enabled\":true", stored);
    }

    [AvaloniaFact]
    public void View_locator_finds_views_in_their_sub_namespaces()
    {
        var locator = new ViewLocator();

        // HelpView lives under Views.Pages and PlayerView under Views.Components; both must
        // resolve from their view model types.
        Assert.IsType<HelpView>(locator.Build(new HelpViewModel()));
        Assert.IsType<LantaNix.UI.Views.Components.PlayerView>(locator.Build(new PlayerViewModel()));
        // WidgetViewModel has no matching view, so the locator returns a TextBlock whose text
        // names the WidgetView it looked for.
        var missing = Assert.IsType<TextBlock>(locator.Build(new LantaNix.UI.Widget.WidgetViewModel([])));
        Assert.Contains("WidgetView", missing.Text);
    }

    [AvaloniaFact]
    public void Statistics_view_builds_its_page_with_the_markup_templates()
    {
        var view = new StatisticsView { DataContext = new StatisticsViewModel() };
        Show(view);

        Assert.NotNull(view.FindControl<ItemsControl>("ModuleStatsControl"));
        Assert.NotNull(view.FindControl<StackPanel>("StatsContent"));
    }
}

public class ModuleFormTests
{
    [AvaloniaFact]
    public void Web_transcoder_form_reads_and_writes_the_control_set_its_inline_class_picks()
    {
        var module = new ModuleModel { Type = "web transcoder hd", Name = "HD" };
        module.SetConfig("InputStreamLink", "udp://127.0.0.1:5000");
        module.SetConfig("OutputStreamType", "SRT caller");
        var view = new WebTranscoderHDView { DataContext = module };
        // The inline class makes the form use its Inline* controls; loaded values are expected
        // only there, with the regular InputStreamBox left empty.
        view.Classes.Add("inline");
        var window = new Window { Content = view };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal("udp://127.0.0.1:5000", view.InlineInputStreamBox.Text);
        Assert.True(string.IsNullOrEmpty(view.InputStreamBox.Text));
        Assert.Equal("SRT caller", OptionLabels.Value(view.InlineOutputStreamTypeCombo.SelectedItem));

        // Clearing the window content detaches the view; by then the edited inline text is
        // expected to have been written to InputStreamLink.
        view.InlineInputStreamBox.Text = "udp://127.0.0.1:6000";
        window.Content = null;

        Assert.Equal("udp://127.0.0.1:6000", module.GetConfig("InputStreamLink", ""));
    }
}

public class TranscoderFormTests
{
    [AvaloniaFact]
    public async Task Transcoder_form_loads_the_module_keeps_its_profiles_and_asks_for_templates()
    {
        var module = new ModuleModel { Type = "transcoder", Name = "T" };
        module.SetConfig("InputStreamLink", "udp://127.0.0.1:1234");
        module.SetConfig("Profiles", "[{\"id\":\"p1\",\"name\":\"HD\",\"url\":\"udp://127.0.0.1:5000\",\"videoCodec\":\"H264 Veryfast\"}]");
        var view = new TranscoderView { DataContext = module };
        var window = new Window { Content = view };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The view loads asynchronously; awaiting Initialization makes sure the input box and
        // profile list are filled before the checks.
        await view.Initialization;

        Assert.Equal("udp://127.0.0.1:1234", view.FindControl<TextBox>("InputStreamBox")!.Text);
        Assert.Equal(1, view.FindControl<ItemsControl>("ProfilesList")!.ItemCount);
        Assert.False(view.FindControl<TextBlock>("NoProfilesHint")!.IsVisible);

        // Raising Click directly adds a profile; the stored Profiles JSON then holds two entries,
        // with the original one first and its url unchanged.
        view.FindControl<Button>("AddProfileBtn")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        var stored = System.Text.Json.JsonDocument.Parse(module.GetConfig("Profiles", "")).RootElement;
        Assert.Equal(2, stored.GetArrayLength());
        Assert.Equal("udp://127.0.0.1:5000", stored[0].GetProperty("url").GetString());

        TranscoderTemplateRequestEventArgs? request = null;
        view.TemplateRequested += (_, e) => request = e;
        // Marks undo as available before clicking; the click is expected to raise
        // TemplateRequested carrying this view and the Undo action, with TemplateModule being the
        // bound module.
        view.SetTemplateUndoAvailable(true);
        view.FindControl<Button>("UndoTemplateBtn")!.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

        Assert.Same(view, request?.Editor);
        Assert.Equal(TranscoderTemplateAction.Undo, request?.Action);
        Assert.Same(module, view.TemplateModule);
    }
}

public class ScreenCaptureFormTests
{
    [AvaloniaFact]
    public void Screen_capture_form_shows_the_target_fields_and_writes_the_region()
    {
        var module = new ModuleModel { Type = "screen capture", Name = "S" };
        module.SetConfig("CaptureTarget", "region");
        module.SetConfig("RegionX", "10");
        var view = new ScreenCaptureView { DataContext = module };
        var window = new Window { Content = view };
        window.Show();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        // The region target shows the region panel and hides the window panel.
        Assert.True(view.RegionPanel.IsVisible);
        Assert.False(view.WindowPanel.IsVisible);
        Assert.Equal("10", view.RegionXBox.Text);

        view.RegionXBox.Text = "64";
        // The write is triggered here by raising LostFocus by hand.
        view.RegionXBox.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(InputElement.LostFocusEvent));

        Assert.Equal("64", module.GetConfig("RegionX", ""));
        // RegionWidth was never set, yet 1280 is expected to be stored after the write, so writing
        // the region also stores the other region fields.
        Assert.Equal("1280", module.GetConfig("RegionWidth", ""));
    }
}
