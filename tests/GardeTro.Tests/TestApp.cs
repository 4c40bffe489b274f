using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GardeTro.Tests.TestApp))]

namespace GardeTro.Tests;

// The program's own App, headless: no lifetime, so no main window and no licence check start.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GardeTro.SimpleDiag.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
