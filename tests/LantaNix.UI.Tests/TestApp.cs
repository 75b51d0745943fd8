/*
 * Sets up the headless Avalonia application that the UI tests run in. The assembly attribute
 * points the test runner at TestApp. TestApp adds the Fluent theme, merges the UI assembly's theme
 * and base language dictionaries, and then refreshes the localization snapshot so that lookups see
 * the merged strings.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(LantaNix.UI.Tests.TestApp))]

namespace LantaNix.UI.Tests;

/// <summary>The headless application: Fluent theme plus the UI part's theme and base strings.</summary>
public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI"))
        {
            Source = new Uri("avares://LantaNix.UI/Resources/Theme.axaml")
        });
        Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://LantaNix.UI"))
        {
            Source = new Uri("avares://LantaNix.UI/Resources/Localization/lang.axaml")
        });
        Localization.RefreshSnapshot();
    }
}
