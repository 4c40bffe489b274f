/*
 * Runs MainWindow jobs through its menus, sidebar and keys. These cover update checks against the
 * BackendStandIn backend serving a folder of setup packages, and downloading and verifying one.
 * They also cover clearing the cache folder, the log page's display, copy, clear and length limit,
 * and Ctrl+B for the sidebar. Until runs queued dispatcher jobs between 50 ms waits, up to 300
 * rounds, then asserts the condition, so a test fails if it never becomes true.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardeTro.Comm.Client;
using GardeTro.SimpleDiag.Views;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;
using Xunit;

namespace GardeTro.Tests.WindowJobs;

// Behind the licence check: each test makes MainWindow itself, as App does.
[Collection(TestUserData.Collection)]
public class WindowJobsTests
{
    private static MainWindow ShowMainWindow()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Finds the menu and item by id and runs the item's command; Single throws if either is
    /// missing or repeated.
    /// </summary>
    private static void RunMenu(MainWindow window, string menuId, string itemId) =>
        window.FindControl<TopMenuBar>("TopMenu")!.Items.Single(m => m.Id == menuId)
            .Children.Single(i => i.Id == itemId).Command!();

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
        {
            // Runs queued dispatcher work each round, since some updates are posted rather than
            // applied at once.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
        Assert.True(condition());
    }

    private static bool Shows(Visual root, string text) =>
        root.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text?.Contains(text) == true && t.IsEffectivelyVisible);

    private static Button? BottomButton(Visual root, string label) =>
        root.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.Content as string == label);

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>帮助 → 检查更新 against the stand-in serving the given packages; returns the open dialog.</summary>
    private static async Task<StandardDetailDialog> CheckUpdateAsync(string packagesDir)
    {
        // The backend starts before the window, so the update check reaches this server and its
        // packages.
        await BackendStandIn.StartAsync("--updates", packagesDir);
        var window = ShowMainWindow();
        RunMenu(window, "help", "help_update");
        // The update dialog opens as an owned window of MainWindow.
        await Until(() => window.OwnedWindows.OfType<StandardDetailDialog>().Any());
        var dialog = window.OwnedWindows.OfType<StandardDetailDialog>().Single();
        // Every page after the check has a button: 下载更新, or 重新检查 when up to date or failed.
        await Until(() => BottomButton(dialog, "下载更新") != null || BottomButton(dialog, "重新检查") != null);
        return dialog;
    }

    [AvaloniaFact]
    public async Task NewerVersion_IsDownloadedAndVerified()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // 9.2.3 in the file name is newer than the app, and the dialog shows v9.2.3, so the
        // version comes from the package's name. The 300,000 random bytes make the download
        // byte-comparison meaningful.
        var package = Path.Combine(dir, "SimpleDiag-Setup-9.2.3.exe");
        File.WriteAllBytes(package, RandomNumberGenerator.GetBytes(300_000));

        var dialog = await CheckUpdateAsync(dir);
        Assert.True(Shows(dialog, "v9.2.3"));
        Click(BottomButton(dialog, "下载更新")!);
        await Until(() => Shows(dialog, "下载完成！"));

        // The downloaded file's path is the text ending with the package name; its bytes must
        // equal the served package.
        var downloaded = dialog.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text?.EndsWith("SimpleDiag-Setup-9.2.3.exe") == true).Text!;
        Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(downloaded));
        Assert.NotNull(BottomButton(dialog, "安装更新"));
    }

    [AvaloniaFact]
    public async Task SameVersion_SaysUpToDate()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The app's version in three parts, the same x.y.z form used in package names.
        var current = typeof(GardeTro.SimpleDiag.App).Assembly.GetName().Version!.ToString(3);
        File.WriteAllBytes(Path.Combine(dir, $"SimpleDiag-Setup-{current}.exe"), [1, 2, 3]);

        var dialog = await CheckUpdateAsync(dir);

        Assert.True(Shows(dialog, "你已使用最新版本！"));
        Assert.Null(BottomButton(dialog, "下载更新"));
    }

    [AvaloniaFact]
    public async Task PackageNotMatchingItsHash_IsRefused()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var package = Path.Combine(dir, "SimpleDiag-Setup-9.0.0.exe");
        File.WriteAllBytes(package, [1, 2, 3]);

        var dialog = await CheckUpdateAsync(dir);
        // The package changes after update_version.json gave its hash.
        File.WriteAllBytes(package, [4, 5, 6]);
        Click(BottomButton(dialog, "下载更新")!);
        // The changed bytes must fail verification, shown as 安装包校验失败, and no install button may be
        // offered.
        await Until(() => Shows(dialog, "安装包校验失败"));

        Assert.Null(BottomButton(dialog, "安装更新"));
    }

    [AvaloniaFact]
    public void ClearCache_EmptiesTheCacheFolder()
    {
        var window = ShowMainWindow();
        // The file sits two levels under _cache, so clearing must remove nested content. The menu
        // command is checked right after running, so its deletion completes synchronously.
        var cached = Path.Combine(LocalUserContext.UserDir, "_cache", "sub", "frames.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllText(cached, "[]");

        RunMenu(window, "file", "file_clearcache");

        Assert.False(File.Exists(cached));
    }

    [AvaloniaFact]
    public async Task LogPage_FromTheSidebar_ShowsLoggedLines_AndClearsThem()
    {
        var window = ShowMainWindow();
        var sidebar = window.FindControl<NavSidebar>("NavSidebar")!;
        var logPage = window.FindControl<LogPage>("LogPageView")!;
        // Logged before the page is opened; the page must still show earlier lines.
        window.Log("第一行日志");

        var entry = sidebar.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "日志"));
        Click(entry);
        // Runs the posted page switch so the log page is visible before the check.
        Dispatcher.UIThread.RunJobs();
        Assert.True(logPage.IsEffectivelyVisible);
        await Until(() => Shows(logPage, "第一行日志"));

        Click(BottomButton(logPage, "复制全部")!);
        // The toast marks the copy as done, after which the clipboard must hold the logged line.
        await Until(() => window.ViewModel.ShowToast);
        Assert.Contains("第一行日志", await window.Clipboard!.TryGetTextAsync());

        Click(BottomButton(logPage, "清空")!);
        // After clearing, the old line is gone at once, and a new line appears once the page
        // updates.
        window.Log("第二行日志");
        Assert.False(Shows(logPage, "第一行日志"));
        await Until(() => Shows(logPage, "第二行日志"));

        // With the board connected every MSP frame is logged: the page keeps a bounded tail of whole lines.
        for (var i = 0; i < 1000; i++)
            window.Log($"[MSP] 帧 {i} " + new string('0', 80));
        await Until(() => Shows(logPage, "帧 999 "));
        // Each line is about 90 characters, some 90,000 in all, yet the kept content stays between
        // 10,000 and 20,000 characters. It still starts with "[", so trimming drops whole lines
        // only.
        Assert.InRange(window.ViewModel.LogContent.Length, 10_000, 20_000);
        Assert.StartsWith("[", window.ViewModel.LogContent);
    }

    [AvaloniaFact]
    public void CtrlB_CollapsesAndExpandsTheSidebar()
    {
        var window = ShowMainWindow();
        var sidebar = window.FindControl<NavSidebar>("NavSidebar")!;

        // Control+B flips IsCollapsed each time, and the state is checked right after the key
        // press.
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Assert.True(sidebar.IsCollapsed);
        window.KeyPressQwerty(PhysicalKey.B, RawInputModifiers.Control);
        Assert.False(sidebar.IsCollapsed);
    }
}
