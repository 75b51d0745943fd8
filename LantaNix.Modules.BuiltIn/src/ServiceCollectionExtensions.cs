/*
 * Adds the built-in module types to the dependency-injection container through one singleton
 * delegate; when that delegate is invoked with a module registry, it registers thirteen module
 * definitions. Each definition pairs a TypeKey string with a display name, a category and a
 * factory lambda that passes its three arguments straight to the module's constructor. Nothing
 * reaches the registry when this method runs. Registration happens only when some caller resolves
 * the delegate and invokes it, so that caller decides when it happens.
 */
using LantaNix.Modules.BuiltIn.ControlledCustomProcess;
using LantaNix.Modules.BuiltIn.CustomProcess;
using LantaNix.Modules.BuiltIn.Group;
using LantaNix.Modules.BuiltIn.InputDeviceCapture;
using LantaNix.Modules.BuiltIn.Relay;
using LantaNix.Modules.BuiltIn.ScreenCapture;
using LantaNix.Modules.BuiltIn.SrtGateway;
using LantaNix.Modules.BuiltIn.StreamRecorder;
using LantaNix.Modules.BuiltIn.Thumbnail;
using LantaNix.Modules.BuiltIn.Transcoder;
using LantaNix.Modules.BuiltIn.WebcamTranscoder;
using LantaNix.Modules.BuiltIn.WebRadio;
using LantaNix.Modules.BuiltIn.WebTranscoderHD;
using LantaNix.Modules.Sdk;
using Microsoft.Extensions.DependencyInjection;

namespace LantaNix.Modules.BuiltIn;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// This is an extension on IServiceCollection so startup code can call
    /// services.AddBuiltInModules(). Calling it twice adds two delegates, and running both would
    /// register every definition twice.
    /// </summary>
    public static IServiceCollection AddBuiltInModules(this IServiceCollection services)
    {
        // The lambda is the singleton instance itself, not a factory, because it takes the
        // registry and returns nothing. AddSingleton appends rather than replaces, so other
        // Action<IModuleRegistry> registrations stay resolvable alongside this one through
        // IEnumerable<Action<IModuleRegistry>>.
        services.AddSingleton<Action<IModuleRegistry>>(registry =>
        {
            // The generic arguments tie each module class to its model class, and the Factory must
            // build that same module type. The definitions are registered in the order listed.
            registry.Register(new ModuleDefinition<CustomProcessModule, CustomProcessModel>
            {
                TypeKey = "custom process",
                DisplayName = "Custom Process",
                Category = "process",
                Factory = (m, d, s) => new CustomProcessModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<StreamRecorderModule, StreamRecorderModel>
            {
                TypeKey = "stream recorder",
                DisplayName = "Stream Recorder",
                Category = "recorder",
                Factory = (m, d, s) => new StreamRecorderModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<WebRadioModule, WebRadioModel>
            {
                TypeKey = "web radio",
                DisplayName = "Web Radio",
                Category = "transcoder",
                Factory = (m, d, s) => new WebRadioModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<WebTranscoderHDModule, WebTranscoderHDModel>
            {
                TypeKey = "web transcoder hd",
                DisplayName = "Web Transcoder HD",
                Category = "transcoder",
                Factory = (m, d, s) => new WebTranscoderHDModule(m, d, s)
            });
            // TypeKey and DisplayName are separate fields and differ here ("input directshow"
            // versus "Input Device Capture"), so changing the display text leaves the key
            // untouched. The same holds for the webcam entry, whose key alone carries "720p".
            registry.Register(new ModuleDefinition<InputDeviceCaptureModule, InputDeviceCaptureModel>
            {
                TypeKey = "input directshow",
                DisplayName = "Input Device Capture",
                Category = "process",
                Factory = (m, d, s) => new InputDeviceCaptureModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<WebcamTranscoderModule, WebcamTranscoderModel>
            {
                TypeKey = "webcam transcoder 720p",
                DisplayName = "Webcam Transcoder",
                Category = "transcoder",
                Factory = (m, d, s) => new WebcamTranscoderModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<ControlledCustomProcessModule, ControlledCustomProcessModel>
            {
                TypeKey = "controlled custom process",
                DisplayName = "Controlled Custom Process",
                Category = "process",
                Factory = (m, d, s) => new ControlledCustomProcessModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<SrtGatewayModule, SrtGatewayModel>
            {
                TypeKey = "srt gateway",
                DisplayName = "SRT Gateway",
                Category = "process",
                Factory = (m, d, s) => new SrtGatewayModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<RelayModule, RelayModel>
            {
                TypeKey = "relay",
                DisplayName = "Relay",
                Category = "process",
                Factory = (m, d, s) => new RelayModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<ScreenCaptureModule, ScreenCaptureModel>
            {
                TypeKey = "screen capture",
                DisplayName = "Screen Capture",
                Category = "process",
                Factory = (m, d, s) => new ScreenCaptureModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<TranscoderModule, TranscoderModel>
            {
                TypeKey = "transcoder",
                DisplayName = "Transcoder",
                Category = "transcoder",
                Factory = (m, d, s) => new TranscoderModule(m, d, s)
            });
            registry.Register(new ModuleDefinition<ThumbnailModule, ThumbnailModel>
            {
                TypeKey = "thumbnail",
                DisplayName = "Thumbnail",
                Category = "process",
                Factory = (m, d, s) => new ThumbnailModule(m, d, s)
            });
            // Group is the only definition in the "group" category, and Stream Recorder alone uses
            // "recorder". The other eleven use "process" (seven) or "transcoder" (four).
            registry.Register(new ModuleDefinition<GroupModule, GroupModel>
            {
                TypeKey = "group",
                DisplayName = "Group",
                Category = "group",
                Factory = (m, d, s) => new GroupModule(m, d, s)
            });
        });
        // Returns the same collection so further registrations can be chained.
        return services;
    }
}
