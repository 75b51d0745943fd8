/*
 * Builds the desktop app's service container by calling the Program class's own non-public
 * ConfigureServices through reflection, after pointing HOME at a fresh temporary folder. Both
 * tests share that one container through a lazy field, so the environment is set and the services
 * are built once per test run. The first test checks the registrations the main window depends on
 * and where the data root lands. The second test applies the module registrars, opens the main
 * window on Avalonia's headless platform and looks for an added module in the window's visual
 * tree.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using LantaNix.Core.Abstractions.Platform;
using LantaNix.Core.Abstractions.Services;
using LantaNix.Modules.Sdk;
using LantaNix.UI.Desktop;
using LantaNix.UI.Services;
using LantaNix.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(LantaNix.UI.Desktop.Tests.DesktopStartTests))]

namespace LantaNix.UI.Desktop.Tests;

/// <summary>
/// The desktop's start through its own code: Program.ConfigureServices with the data folder under a
/// scratch home, then the main window with its view model on the headless platform.
/// </summary>
public class DesktopStartTests
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe, run-once creation, so every test that reads Value
    /// gets this same provider and the environment changes below happen only once.
    /// </summary>
    private static readonly Lazy<IServiceProvider> ProgramServices = new(() =>
    {
        // The GUID in "N" form gives each run its own empty home folder.
        var home = Path.Combine(Path.GetTempPath(), "lantanix-desktop-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        // Both variables are set before ConfigureServices is invoked, so anything it reads from
        // the environment while building sees the scratch home and the loopback provider address.
        Environment.SetEnvironmentVariable(LantaNix.Core.Services.PublicIpService.ProviderUrlVariable, "http://127.0.0.1:9/");
        var program = typeof(App).Assembly.GetType("LantaNix.UI.Desktop.Program")!;
        // ConfigureServices is private and static and takes no arguments, so it is found with
        // NonPublic | Static and invoked with a null target and null arguments.
        var services = (IServiceProvider)program.GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;
        // Program.Services is set to the provider just built; the window test later expects the
        // window's DataContext to be the very MainViewModel this provider returns.
        program.GetProperty("Services")!.SetValue(null, services);
        return services;
    });

    /// <summary>
    /// The assembly-level AvaloniaTestApplication attribute names this class, and the headless
    /// xUnit runner calls this static method to start App without a real display.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [Fact]
    public void Program_services_build_what_the_main_window_needs_with_data_in_the_home_folder()
    {
        var services = ProgramServices.Value;

        Assert.NotNull(services.GetRequiredService<MainViewModel>());
        // Resolving the concrete AuthService and IAuthService to the same instance shows the
        // interface is forwarded to one shared registration, not built twice.
        Assert.Same(services.GetRequiredService<LantaNix.Core.Services.AuthService>(), services.GetRequiredService<IAuthService>());
        Assert.NotNull(services.GetRequiredService<IProcessManager>());
        Assert.NotNull(services.GetRequiredService<IUpdateService>());
        Assert.IsType<Services.FileDialogService>(services.GetRequiredService<IFileDialogService>());
        Assert.IsType<Services.DesktopPlayoutHostLauncher>(services.GetRequiredService<IPlayoutHostLauncher>());
        // At least one module registrar must be registered, or the window test would have no
        // modules to list.
        Assert.NotEmpty(services.GetServices<Action<IModuleRegistry>>());
        // The data root is derived from HOME, for example "/tmp/lantanix-desktop-tests-<guid>"
        // gives "/tmp/lantanix-desktop-tests-<guid>/.lantanix".
        Assert.Equal(Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".lantanix"), services.GetRequiredService<IAppService>().RootPath);
    }

    [AvaloniaFact]
    public void Main_window_opens_with_its_view_model_and_lists_the_modules()
    {
        var services = ProgramServices.Value;
        var registry = services.GetRequiredService<IModuleRegistry>();
        // Each registrar is applied to the registry before the view model is resolved, so the
        // module catalogue is filled when AddModule looks up "transcoder".
        foreach (var registrar in services.GetServices<Action<IModuleRegistry>>())
            registrar(registry);
        var vm = services.GetRequiredService<MainViewModel>();

        var window = new MainWindow();
        window.Show();
        // AddModule returns null when it yields no module; the assertion below guards the later
        // module!.Name.
        var module = vm.Items.AddModule("transcoder");
        Assert.NotNull(module);
        // Running the dispatcher's pending jobs lets bindings and layout catch up with the new
        // item before the visual tree is searched.
        Dispatcher.UIThread.RunJobs();

        Assert.Same(vm, window.DataContext);
        // Single throws unless exactly one ItemsControl named "ModuleItemsControl" is in the
        // window's visual tree.
        var list = window.GetVisualDescendants().OfType<ItemsControl>().Single(c => c.Name == "ModuleItemsControl");
        Assert.Contains(list.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == module!.Name);
        window.Close();
    }
}
