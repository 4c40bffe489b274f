using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GardeTro.Tests.TestApp))]

namespace GardeTro.Tests;

// The program's own App, built headless: without a desktop lifetime no main window, no licence
// check and no startup sync start by themselves. The server calls a window makes go to a closed
// local port, never to the address the code names.
public static class TestApp
{
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("GARDETRO_SERVER", "http://127.0.0.1:9");

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GardeTro.SimpleDiag.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
