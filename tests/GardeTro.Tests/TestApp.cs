using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GardeTro.Tests.TestApp))]
// One application and dispatcher for the whole run: the windows and timers of earlier tests stay
// alive (closing MainWindow ends the process), and with a new dispatcher per test their work reached
// the next test's, whose start then failed now and then ("a different thread owns it").
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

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
