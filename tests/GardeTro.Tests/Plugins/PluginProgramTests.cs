/*
 * Drives the built test plug-in through a real MainWindow in the headless app. PackTestPlugin zips
 * its DLL with an edited manifest, and the FilePicker proxy answers the window's file dialog with
 * that zip. The tests install the plug-in and use its menu, sidebar, page and command entries.
 * They also disable, enable, uninstall, crash and restart it, and install it from the market page.
 * Every step goes through the window's own commands and controls, then polls with WaitUntil, since
 * the results appear only after awaited work has run.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardeTro.Plugins.Framework;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.UI.Controls;
using Xunit;

namespace GardeTro.Tests.Plugins;

// The test plug-in (tests/TestPlugin) in the program: MainWindow made as App makes it, with its own
// PluginManager, registrar and host under the test user folder.
[Collection(TestUserData.Collection)]
public class PluginProgramTests
{
    /// <summary>Zips the built test plug-in, its manifest given the version and the market's keys.</summary>
    private static string PackTestPlugin(string dir, string version = "1.0.0")
    {
        // The built plug-in is expected under TestPlugin in the test output folder; its
        // manifest.json is read and edited rather than packed as it is.
        var src = Path.Combine(AppContext.BaseDirectory, "TestPlugin");
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(src, "manifest.json")))!;
        // The version is set per call so that a later 1.1.0 package can show as an update. The
        // "tools" category and official flag give the market page something to filter on.
        manifest["version"] = version;
        manifest["categories"] = new JsonArray("tools");
        manifest["official"] = true;
        // The version goes into the file name so packages of different versions in one folder get
        // separate files.
        var path = Path.Combine(dir, $"testplugin-{version}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        zip.CreateEntryFromFile(Path.Combine(src, "TestPlugin.dll"), "TestPlugin.dll");
        // Declared after the archive, the writer is disposed first, flushing the manifest into its
        // entry before the zip is finished.
        using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
        writer.Write(manifest.ToJsonString());
        return path;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Checks every 50 ms and fails after 300 checks, about 15 seconds. Each await yields, so
        // dispatcher work can run in between and make the condition true.
        for (var i = 0; !condition(); i++)
        {
            Assert.True(i < 300, "timed out");
            await Task.Delay(50);
        }
    }

    private static List<TopMenuItem> TopMenu(MainWindow window) => window.FindControl<TopMenuBar>("TopMenu")!.Items;

    /// <summary>Shows a MainWindow and waits until its plug-in start-up has rebuilt the 插件 menu.</summary>
    private static async Task<MainWindow> OpenWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        // The plugin_install child of the plugins menu is the sign that plug-in start-up has
        // rebuilt the menu, so tests begin only after that.
        await WaitUntil(() => TopMenu(window).Single(m => m.Id == "plugins").Children.Any(c => c.Id == "plugin_install"));
        return window;
    }

    /// <summary>The file picker, answered with one file (headless windows have none).</summary>
    public class FilePicker : DispatchProxy
    {
        private IStorageFile _file = null!;

        public static void Answer(TopLevel window, IStorageFile file)
        {
            // DispatchProxy.Create returns an IStorageProvider whose every member call goes to
            // Invoke; the cast back reaches the proxy instance to store the file.
            var picker = Create<IStorageProvider, FilePicker>();
            ((FilePicker)(object)picker)._file = file;
            // Replaces the window's storage provider by writing, through reflection, the one
            // non-public TopLevel instance field of type IStorageProvider. Single throws unless
            // exactly one such field exists.
            typeof(TopLevel).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Single(f => f.FieldType == typeof(IStorageProvider)).SetValue(window, picker);
        }

        /// <summary>
        /// Ignores which member was called and returns a completed task holding the one stored
        /// file, the result type a file-open picker returns.
        /// </summary>
        protected override object Invoke(MethodInfo? method, object?[]? args) => Task.FromResult<IReadOnlyList<IStorageFile>>([_file]);
    }

    /// <summary>插件 → 从文件安装..., the test plug-in's package picked.</summary>
    private static async Task InstallFromFileAsync(MainWindow window)
    {
        // The path is resolved through the window's own provider before Answer replaces it, so the
        // package becomes a real IStorageFile of the headless platform.
        var package = await window.StorageProvider.TryGetFileFromPathAsync(PackTestPlugin(Directory.CreateTempSubdirectory().FullName));
        FilePicker.Answer(window, package!);
        // Runs the install command directly. The wait ends when the top menu gains
        // nav_testplugin.menu, an entry the installed plug-in adds.
        TopMenu(window).Single(m => m.Id == "plugins").Children.Single(c => c.Id == "plugin_install").Command!();
        await WaitUntil(() => TopMenu(window).Any(m => m.Id == "nav_testplugin.menu"));
    }

    private static Button[] ButtonsTagged(Control page, string tag)
    {
        // Lays the page out first, so buttons of freshly bound lists exist in the visual tree
        // before the search.
        page.UpdateLayout();
        // On the manage page the tag is the plug-in key, with index 0 the start/stop toggle and
        // index 1 uninstall; on the market page one button carries it.
        return page.GetVisualDescendants().OfType<Button>().Where(b => b.Tag as string == tag).ToArray();
    }

    /// <summary>
    /// Raises Click on the button itself, without pointer input or hit testing.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Single throws unless exactly one installed plug-in has the key testplugin.
    /// </summary>
    private static PluginState State(MainWindow window) => window.PluginManager.AllPlugins.Single(p => p.PluginKey == "testplugin").State;

    [AvaloniaFact]
    public async Task InstalledFromFile_ItsEntriesShowAndWork_ThenDisableEnableAndUninstall()
    {
        var window = await OpenWindowAsync();
        var vm = window.ViewModel;
        await InstallFromFileAsync(window);

        // Once installed, the plug-in shows in its own top menu, under the plugins menu, as a
        // plugin-sidebar entry and as a child of the sidebar's plugins item. The status text is
        // set by the plug-in.
        var top = TopMenu(window).Single(m => m.Id == "nav_testplugin.menu").Children;
        Assert.Contains(TopMenu(window).Single(m => m.Id == "plugins").Children, c => c.Id == "pluginmenu_testplugin.tool");
        Assert.Contains(vm.SidebarItems, i => i.Id == "plugin-sidebar:testplugin.crash");
        Assert.Contains(vm.SidebarItems.Single(i => i.Id == "plugins").Children, c => c.Id == "plugin:testplugin");
        Assert.Equal("测试状态", vm.StatusDynamicInfo);

        // ClickAction (ShowPluginView), ViewType, the page entry under 扩展功能, CommandId.
        foreach (var (open, page) in new (Action, string)[]
                 {
                     (top.Single(c => c.Id == "testplugin.show").Command!, "plugin:testplugin.main"),
                     (top.Single(c => c.Id == "testplugin.view").Command!, "plugin:testplugin.view"),
                     (() => window.OnNavigationRequested("plugin:testplugin"), "plugin:testplugin"),
                 })
        {
            // Going to the connection page first means each opener is seen switching the page, not
            // finding it already shown.
            vm.NavigateTo("connection");
            open();
            Assert.Equal(("TestPlugin.TestPluginView", page), (vm.PluginContent?.GetType().FullName, vm.CurrentPage));
        }
        string? command = null;
        // The cmd entry opens no page; it only raises MenuItemClicked on the host's navigation
        // with its own id.
        window.PluginHost.Navigation.MenuItemClicked += (_, id) => command = id;
        top.Single(c => c.Id == "testplugin.cmd").Command!();
        Assert.Equal("testplugin.cmd", command);

        // The manage page: its toggle disables and enables, its uninstall button removes it.
        window.OnNavigationRequested("plugin-manage");
        // The manage list must hold exactly this one plug-in, Running.
        Assert.Equal(PluginState.Running, Assert.Single(vm.PluginManageList).State);
        var manage = window.FindControl<PluginManagePage>("PluginManagePageView")!;
        // Disabling through the toggle removes the plug-in's top menu and every plugin-sidebar:
        // entry.
        Click(ButtonsTagged(manage, "testplugin")[0]);
        await WaitUntil(() => vm.PluginManageList.Single().State == PluginState.Disabled);
        Assert.DoesNotContain(TopMenu(window), m => m.Id == "nav_testplugin.menu");
        Assert.DoesNotContain(vm.SidebarItems, i => i.Id.StartsWith("plugin-sidebar:"));

        Click(ButtonsTagged(manage, "testplugin")[0]);
        await WaitUntil(() => vm.PluginManageList.Single().State == PluginState.Running);
        Assert.Contains(TopMenu(window), m => m.Id == "nav_testplugin.menu");

        // The install path is read before uninstalling, so its removal can be checked afterwards.
        var installPath = window.PluginManager.AllPlugins.Single().InstallPath;
        // Uninstalling must remove the folder, the stored record, the navigation entries, the top
        // menu and the sidebar child.
        Click(ButtonsTagged(manage, "testplugin")[1]);
        await WaitUntil(() => vm.PluginManageList.Count == 0);
        Assert.False(Directory.Exists(installPath));
        // A new PluginDbContext reads the stored install records directly.
        using (var db = new PluginDbContext())
            Assert.DoesNotContain(db.InstalledPlugins, p => p.PluginKey == "testplugin");
        Assert.Empty(window.PluginHost.Navigation.GetByPlugin("testplugin"));
        Assert.DoesNotContain(TopMenu(window), m => m.Id == "nav_testplugin.menu");
        Assert.DoesNotContain(vm.SidebarItems.Single(i => i.Id == "plugins").Children, c => c.Id == "plugin:testplugin");
    }

    [AvaloniaFact]
    public async Task APluginWhoseClickHandlerThrows_IsKilled_TheWindowGoesOn_AndItCanBeStartedAgain()
    {
        var window = await OpenWindowAsync();
        await InstallFromFileAsync(window);
        var sidebar = window.FindControl<NavSidebar>("NavSidebar")!;
        sidebar.UpdateLayout();
        // The sidebar entry is found by its label 崩溃, which the test plug-in supplies; its click
        // handler throws.
        var entry = sidebar.GetVisualDescendants().OfType<Button>()
            .First(b => b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "崩溃"));

        // Clicked from the dispatcher loop, as input reaches the window.
        Dispatcher.UIThread.Post(() =>
        {
            // The entry's centre is translated into window coordinates, so the press and release
            // go through hit testing like real input.
            var p = entry.TranslatePoint(new Point(entry.Bounds.Width / 2, entry.Bounds.Height / 2), window)!.Value;
            window.MouseDown(p, MouseButton.Left);
            window.MouseUp(p, MouseButton.Left);
        });
        // After the handler throws, the plug-in must end Crashed. The window stays visible, an
        // error toast shows and the plug-in's navigation entries are removed.
        await WaitUntil(() => State(window) == PluginState.Crashed);

        Assert.True(window.IsVisible);
        Assert.Equal("error", window.ViewModel.ToastType);
        Assert.Empty(window.PluginHost.Navigation.GetByPlugin("testplugin"));

        // The manage page's button starts a crashed plug-in again.
        window.OnNavigationRequested("plugin-manage");
        // On a crashed plug-in the first tagged button starts it again, which restores its
        // entries.
        Click(ButtonsTagged(window.FindControl<PluginManagePage>("PluginManagePageView")!, "testplugin")[0]);
        await WaitUntil(() => State(window) == PluginState.Running);
        Assert.NotEmpty(window.PluginHost.Navigation.GetByPlugin("testplugin"));
        // Uninstalled at the end, so later tests in the shared user folder start without it.
        await window.PluginManager.UninstallAsync("testplugin");
    }

    [AvaloniaFact]
    public async Task Market_ListsFiltersAndInstalls_ThroughItsPage_AndShowsAnUpdate()
    {
        // The folder holds the test plug-in (tools, official) and demo.osd (osd, not official).
        var dir = Directory.CreateTempSubdirectory().FullName;
        var package = PackTestPlugin(dir);
        PluginMarketTests.MakePackage(dir, "osd.zip", """
            {"id":"demo.osd","name":"OSD","version":"1.0.0","entryType":"Demo.Osd, Demo",
             "targetApps":["GardeTro.SimpleDiag"],"categories":["osd"]}
            """);
        // Started before the window, so the market client the window makes uses this server's
        // address.
        await BackendStandIn.StartAsync("--plugins", dir);
        var window = await OpenWindowAsync();
        var vm = window.ViewModel;
        var page = window.FindControl<PluginMarketPage>("PluginMarketPageView")!;
        var list = vm.MarketPluginList;

        window.OnNavigationRequested("plugin-market");
        await WaitUntil(() => list.Count == 2);
        // The category list starts with the empty key for all categories, then osd and tools.
        Assert.Equal(["", "osd", "tools"], vm.MarketCategories.Select(c => c.Key));

        var category = page.FindControl<ComboBox>("CategoryFilter")!;
        // Index 1 is osd; index 0, the empty key, lists all again.
        category.SelectedIndex = 1;
        await WaitUntil(() => list.Count == 1);
        Assert.Equal("demo.osd", list[0].PluginId);
        category.SelectedIndex = 0;
        await WaitUntil(() => list.Count == 2);
        // The official filter leaves only testplugin, not yet installed.
        page.FindControl<CheckBox>("OfficialFilter")!.IsChecked = true;
        await WaitUntil(() => list.Count == 1);
        Assert.Equal(("testplugin", MarketPluginInstallState.NotInstalled), (list[0].PluginId, list[0].InstallState));

        // The one market button tagged testplugin installs it. The list must then show Installed
        // and the plug-in must be Running.
        Click(Assert.Single(ButtonsTagged(page, "testplugin")));
        await WaitUntil(() => list.Count == 1 && list[0].InstallState == MarketPluginInstallState.Installed);
        Assert.Equal(PluginState.Running, State(window));

        // Replaces the served package with 1.1.0, so after a refresh the installed 1.0.0 shows
        // HasUpdate.
        File.Delete(package);
        PackTestPlugin(dir, "1.1.0");
        await window.RefreshMarketPlugins();
        Assert.Equal(MarketPluginInstallState.HasUpdate, Assert.Single(list).InstallState);

        // Unticked, 仅官方 lists all again at once.
        page.FindControl<CheckBox>("OfficialFilter")!.IsChecked = false;
        await WaitUntil(() => list.Count == 2);
        // Uninstalls at the end, so later tests start without it.
        await window.PluginManager.UninstallAsync("testplugin");
    }
}
