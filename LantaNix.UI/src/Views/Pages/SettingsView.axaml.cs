/*
 * Switches the settings page between seven sections by showing the one StackPanel whose key equals
 * the view model's SelectedTab and giving its button the "active" style class. OnLoaded fills two
 * dictionaries that map each section key to its panel and its button. It then assigns the list
 * item templates and syncs the tabs and the language and theme combos to the current settings.
 * Each combo is initialised under a flag so that the programmatic selection does not run its
 * change handler. When the user picks an item, the handler stores the item's Tag in Settings and
 * calls a named method on the Application object through reflection.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using LantaNix.UI.ViewModels;

namespace LantaNix.UI.Views.Pages;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Keys here must equal the strings SelectedTab takes. Both dictionaries stay empty until
    /// OnLoaded runs, so UpdateTabVisibility changes nothing before the control is loaded.
    /// </summary>
    private readonly Dictionary<string, StackPanel> _tabPanels;
    private readonly Dictionary<string, Button> _tabButtons;
    /// <summary>
    /// True only while InitLanguageCombo sets SelectedIndex, so LanguageCombo_SelectionChanged
    /// ignores that change instead of writing the setting back and reloading the language.
    /// </summary>
    private bool _languageInitializing;
    private bool _themeInitializing;

    public SettingsView()
    {
        _tabPanels = new Dictionary<string, StackPanel>();

        _tabButtons = new Dictionary<string, Button>();

        InitializeComponent();
        // The DataContext may be assigned before or after loading, so tab switching is wired
        // whenever a SettingsViewModel arrives.
        DataContextChanged += OnDataContextChanged;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // If a named control is absent, FindControl yields null and null is stored;
        // UpdateTabVisibility skips null entries.
        _tabPanels["Main"] = this.FindControl<StackPanel>("TabMain")!;
        _tabPanels["Hub"] = this.FindControl<StackPanel>("TabHub")!;
        _tabPanels["Notifications"] = this.FindControl<StackPanel>("TabNotifications")!;
        _tabPanels["Backups"] = this.FindControl<StackPanel>("TabBackups")!;
        _tabPanels["Logs"] = this.FindControl<StackPanel>("TabLogs")!;
        _tabPanels["ErrorPatterns"] = this.FindControl<StackPanel>("TabErrorPatterns")!;
        _tabPanels["Statistics"] = this.FindControl<StackPanel>("TabStatistics")!;

        _tabButtons["Main"] = this.FindControl<Button>("BtnMain")!;
        _tabButtons["Hub"] = this.FindControl<Button>("BtnHub")!;
        _tabButtons["Notifications"] = this.FindControl<Button>("BtnNotifications")!;
        _tabButtons["Backups"] = this.FindControl<Button>("BtnBackups")!;
        _tabButtons["Logs"] = this.FindControl<Button>("BtnLogs")!;
        _tabButtons["ErrorPatterns"] = this.FindControl<Button>("BtnErrorPatterns")!;
        _tabButtons["Statistics"] = this.FindControl<Button>("BtnStatistics")!;

        // The list rows are built in code.
        this.FindControl<ItemsControl>("WebhooksList")!.ItemTemplate =
            new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => (Control)WebhookRowBuilder.BuildWebhookRow(null!));
        this.FindControl<ItemsControl>("ErrorPatternsList")!.ItemTemplate = ErrorPatternTemplate;
        this.FindControl<ItemsControl>("WarningPatternsList")!.ItemTemplate = WarningPatternTemplate;
        this.FindControl<ListBox>("BackupsList")!.ItemTemplate = DisplayNameTemplate;

        // Must follow the dictionary fills, because visibility is applied only to controls already
        // registered there.
        UpdateTabVisibility();
        InitLanguageCombo();
        InitThemeCombo();
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            // Only SelectedTab notifications refresh the tabs; every other property change is
            // ignored.
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SettingsViewModel.SelectedTab))
                {
                    UpdateTabVisibility();
                }
            };
        }
    }

    private void InitLanguageCombo()
    {
        var combo = this.FindControl<ComboBox>("LanguageCombo");
        if (combo == null || DataContext is not SettingsViewModel vm)
        {
            return;
        }

        _languageInitializing = true;
        var currentLang = vm.Settings.Language;
        // Matches on the item's Tag string, not its text. For example, if Settings.Language is
        // "en-US" and item 2 carries that Tag, index 2 is selected and the loop stops.
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && item.Tag?.ToString() == currentLang)
            {
                combo.SelectedIndex = i;
                break;
            }
        }

        // When no Tag matched and nothing was selected before, the first item is shown.
        if (combo.SelectedIndex < 0)
        {
            // Settings.Language stays unchanged here, because the flag still blocks the handler.
            combo.SelectedIndex = 0;
        }

        _languageInitializing = false;
    }

    private void LanguageCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_languageInitializing)
        {
            return;
        }

        if (sender is not ComboBox combo)
        {
            return;
        }

        if (combo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        // An item without a Tag falls back to "ru-RU". The code is stored and then passed to a
        // LoadLanguage method on the running Application, if its type has one; without such a
        // method the call is skipped.
        var lang = item.Tag?.ToString() ?? "ru-RU";
        vm.Settings.Language = lang;
        ((object?)Avalonia.Application.Current)?.GetType().GetMethod("LoadLanguage")?.Invoke(Avalonia.Application.Current, new object[] { lang });
    }

    private void InitThemeCombo()
    {
        var combo = this.FindControl<ComboBox>("ThemeCombo");
        if (combo == null || DataContext is not SettingsViewModel vm)
        {
            return;
        }

        _themeInitializing = true;
        var currentTheme = vm.Settings.Theme;
        for (var i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item && item.Tag?.ToString() == currentTheme)
            {
                combo.SelectedIndex = i;
                break;
            }
        }

        if (combo.SelectedIndex < 0)
        {
            combo.SelectedIndex = 0;
        }

        _themeInitializing = false;
    }

    private void ThemeCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_themeInitializing)
        {
            return;
        }

        if (sender is not ComboBox combo)
        {
            return;
        }

        if (combo.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        // An item without a Tag falls back to "Light". The name is stored and then passed to an
        // ApplyTheme method on the Application, looked up by reflection the same way as for the
        // language.
        var themeName = item.Tag?.ToString() ?? "Light";
        vm.Settings.Theme = themeName;
        ((object?)Avalonia.Application.Current)?.GetType().GetMethod("ApplyTheme")?.Invoke(Avalonia.Application.Current, new object[] { themeName });
    }

    private void UpdateTabVisibility()
    {
        if (DataContext is not SettingsViewModel vm)
        {
            return;
        }

        // When SelectedTab equals none of the keys, every panel is hidden.
        foreach (var (name, panel) in _tabPanels)
        {
            if (panel != null)
            {
                panel.IsVisible = name == vm.SelectedTab;
            }
        }

        // Buttons are restyled independently of the panels, so the "active" class follows
        // SelectedTab even for a button whose panel is missing.
        foreach (var (name, button) in _tabButtons)
        {
            if (button != null)
            {
                if (name == vm.SelectedTab)
                {
                    button.Classes.Add("active");
                }
                else
                {
                    button.Classes.Remove("active");
                }
            }
        }
    }
}
