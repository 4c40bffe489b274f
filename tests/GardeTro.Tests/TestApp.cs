using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(GardeTro.Tests.TestApp))]

namespace GardeTro.Tests;

// LOCAL (i10) until app-a's headless App lands on main: the program's own App, headless.
public class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<GardeTro.SimpleDiag.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
