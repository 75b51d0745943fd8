/*
 * Lists the operating systems that screen capture distinguishes.
 */
namespace LantaNix.Modules.BuiltIn.ScreenCapture;

enum CapturePlatform { Windows, Linux, MacOS }
