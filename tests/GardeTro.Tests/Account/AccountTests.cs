using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.UI.Dialogs;
using Xunit;

namespace GardeTro.Tests.Account;

// Login, account window and data sync through the program's own windows and services, against the
// backend stand-in; each test starts its own stand-in, so users and uploads start empty there.
[Collection(TestUserData.Collection)]
public class AccountTests
{
    /// <summary>
    /// Builds a new client on each call, so a check such as the password login runs on a separate
    /// client from the one the windows use.
    /// </summary>
    private static ServiceApiClient Api() => new("GardeTro.SimpleDiag", "1.0.0");

    private static string SessionFile => Path.Combine(LocalUserContext.UserDir, ".session");

    /// <summary>
    /// Checks the condition, then waits 50 ms, at most 400 times (about 20 s of waiting) before the
    /// assertion fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; !done(); i++)
        {
            Assert.True(i < 400, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Raises the routed Click event directly, so the button's handlers run without any pointer
    /// input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Matches the caption with Equals on Content, and First throws when no button has that text.
    /// </summary>
    private static Button ButtonOf(Window window, string text)
        => window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, text));

    /// <summary>
    /// Waits until the owner has at least one owned window of type T and returns the first one
    /// found.
    /// </summary>
    private static async Task<T> OwnedAsync<T>(Window owner) where T : Window
    {
        await Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().First();
    }

    /// <summary>
    /// A null displayName means login mode; any display name switches the view model to
    /// registering. Awaiting the command returns only after the submit has run, and the same view
    /// model is returned so callers can read ErrorMessage.
    /// </summary>
    private static async Task<LoginViewModel> SubmitAsync(LoginViewModel vm, string user, string password, string? displayName = null)
    {
        vm.IsLoginMode = displayName == null;
        (vm.UserName, vm.Password, vm.DisplayName) = (user, password, displayName ?? "");
        await vm.SubmitCommand.ExecuteAsync(null);
        return vm;
    }

    // A terminal is its user folder (the .client id, the data) and what the process caches from
    // it. The code offers no second terminal in one process, so the test moves LocalApplicationData
    // and drops LocalUserContext's two caches, as a process started on another machine begins.
    private static void StartTerminal(string dataHome)
    {
        // Its .session path is fixed when the type initializes, so that happens in the first home.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(LocalUserContext).TypeHandle);
        // The new home must exist before it becomes XDG_DATA_HOME.
        Directory.CreateDirectory(dataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        // The GetField calls throw if either private static field is renamed, because the
        // null-forgiving result is then used.
        foreach (var name in new[] { "_cachedClientId", "_cachedSession" })
            typeof(LocalUserContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        // A home that already has a user folder keeps its own .client file, so returning to an
        // earlier home restores that terminal.
        if (Directory.Exists(LocalUserContext.UserDir))
            return;
        // A new home is another machine, so it keeps its own terminal id in its .client file.
        var id = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(LocalUserContext.UserDir);
        // The file is named by the id, and its content is that id encrypted with
        // LocalUserContext.ClientDynamicFactor.
        File.WriteAllText(Path.Combine(LocalUserContext.UserDir, id + ".client"), TextCrypto.Encrypt(id, LocalUserContext.ClientDynamicFactor));
    }

    [AvaloniaFact]
    public async Task Register_Login_TitleShowsUser_Logout()
    {
        await BackendStandIn.StartAsync();
        // The test starts logged out, so the title begins as the login prompt.
        LocalUserContext.ClearLoginSession();
        var mw = new MainWindow();
        mw.Show();
        var title = mw.FindControl<TextBlock>("LoginBtnText")!;

        // 注册：登录窗口以 true 关闭，标题栏显示用户，会话记住在 .session
        Click(mw.FindControl<Button>("LoginBtn")!);
        var login = await OwnedAsync<LoginWindow>(mw);
        await SubmitAsync((LoginViewModel)login.DataContext!, "pilot", "secret1", "飞手小王");
        await Until(() => title.Text == "飞手小王");
        Assert.True(File.Exists(SessionFile));

        Click(mw.FindControl<Button>("LogoutMenuItem")!);
        // Logout is checked right after the click with no wait, so it must clear the title, user
        // and .session file before Click returns.
        Assert.Equal("登录", title.Text);
        Assert.Null(LocalUserContext.CurrentUser);
        Assert.False(File.Exists(SessionFile));

        // 密码错误：显示服务端的消息，窗口留着，仍未登录
        Click(mw.FindControl<Button>("LoginBtn")!);
        login = await OwnedAsync<LoginWindow>(mw);
        var vm = await SubmitAsync((LoginViewModel)login.DataContext!, "pilot", "wrong");
        Assert.Equal("用户名或密码错误", vm.ErrorMessage);
        Assert.True(login.IsVisible);
        Assert.Null(LocalUserContext.CurrentUser);

        // The same window and view model are reused; a null displayName keeps it in login mode.
        await SubmitAsync(vm, "pilot", "secret1");
        await Until(() => !login.IsVisible && title.Text == "飞手小王");

        // 下次启动从 .session 恢复登录
        StartTerminal(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!);
        // A new MainWindow reads the login from .session once the caches are cleared.
        Assert.Equal("飞手小王", new MainWindow().FindControl<TextBlock>("LoginBtnText")!.Text);

        // Logs out through the first window so the session does not remain for later tests.
        Click(mw.FindControl<Button>("LogoutMenuItem")!);
        Assert.Null(LocalUserContext.CurrentUser);
    }

    [AvaloniaFact]
    public async Task AccountWindow_ChangesNicknameAndPassword_UnbindLogsOut()
    {
        await BackendStandIn.StartAsync();
        // Registering through a view model with no window logs in before MainWindow is created, so
        // the user menu is already available.
        await SubmitAsync(new LoginViewModel(Api()), "owner", "secret1", "旧名");
        var mw = new MainWindow();
        mw.Show();

        // 用户菜单 → 账号管理
        Click(mw.FindControl<Button>("AccountMenuItem")!);
        var account = await OwnedAsync<AccountManageWindow>(mw);
        // Text boxes are found by their placeholder text, and First throws if a placeholder
        // changes.
        TextBox Box(string hint) => account.GetLogicalDescendants().OfType<TextBox>().First(b => b.PlaceholderText == hint);

        Box("输入新昵称").Text = "新名";
        Click(ButtonOf(account, "保存昵称"));
        (await OwnedAsync<StandardMessageDialog>(account)).Close();
        Assert.Equal("新名", LocalUserContext.CurrentUser.DisplayName);

        (Box("输入原密码").Text, Box("输入新密码（至少6位）").Text, Box("再次输入新密码").Text) = ("secret1", "secret2", "secret2");
        Click(ButtonOf(account, "修改密码"));
        (await OwnedAsync<StandardMessageDialog>(account)).Close();
        // A fresh client logging in with the new password shows the change reached the server.
        Assert.True((await Api().LoginAsync("owner", "secret2"))!.Success);

        Click(ButtonOf(account, "解除当前终端的用户绑定"));
        Click(ButtonOf(await OwnedAsync<StandardConfirmDialog>(account), "确认解绑"));
        await Until(() => LocalUserContext.CurrentUser == null);
        Assert.Equal("登录", mw.FindControl<TextBlock>("LoginBtnText")!.Text);
        // The server's own view confirms that unbinding also ended the session there.
        Assert.False((await Api().GetMyUserInfoAsync())!.Data.IsLoggedIn);
    }

    [AvaloniaFact]
    public async Task AircraftSyncedFromOneTerminal_ComesBackOnAnother_ThroughRoaming()
    {
        await BackendStandIn.StartAsync();
        var home = Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;
        const string cli = "set gyro_lpf1_static_hz = 250\n";
        const string csv = "loopIteration,time (us),rcCommand[3],vbatLatest,motor[0],gyroADC[0]\n0,1000000,1200,1650,1210,-30\n1,1002000,1500,1640,1520,45\n";
        var aircraft = new AircraftRecord { HardwareId = "STM32F405-ROAM", DisplayName = "漫游 5寸" };
        var config = new BfConfigRecord { AircraftId = aircraft.AircraftId, CraftName = "ROAM" };
        var blackbox = new BlackBoxRecord { AircraftId = aircraft.AircraftId, BfConfigId = config.ConfigId, FileFormat = "csv" };
        // Both paths come from the record ids, so on terminal B they point where terminal A wrote
        // its files.
        string ConfigFile() => Path.Combine(LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId), LocalUserContext.ToShortId(config.ConfigId) + ".txt");
        string BlackboxFile() => Path.Combine(LocalUserContext.GetLocalBlackboxesDir(aircraft.AircraftId), LocalUserContext.ToShortId(blackbox.BlackBoxId) + "." + blackbox.FileFormat);
        try
        {
            // 终端 A：注册，本机有一架飞机（配置 + 黑盒子），同步本机 → 上传并关联到用户
            StartTerminal(Path.Combine(home, "terminal-a"));
            await SubmitAsync(new LoginViewModel(Api()), "roamer", "secret1", "漫游者");
            using (var db = MainWindow.CreateClientDb()!)
            {
                db.AddRange(aircraft, config, blackbox);
                db.SaveChanges();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile())!);
            Directory.CreateDirectory(Path.GetDirectoryName(BlackboxFile())!);
            File.WriteAllText(ConfigFile(), cli);
            File.WriteAllText(BlackboxFile(), csv);

            var account = new AccountManageWindow(Api());
            account.Show();
            var sync = ButtonOf(account, "同步本机");
            // The sync button is enabled only when the window is ready; seeing it disabled and
            // then enabled again marks one full sync run.
            await Until(() => sync.IsEnabled);
            Click(sync);
            await Until(() => !sync.IsEnabled);
            await Until(() => sync.IsEnabled);
            // The server reports the aircraft as linked to this user after the sync.
            Assert.Equal(1, (await Api().CheckAircraftsAsync([aircraft.AircraftId]))!.Data.Linked);
            // 下载漫游 here: the user has no other terminal yet.
            var roaming = ButtonOf(account, "下载漫游");
            Click(roaming);
            var none = await OwnedAsync<StandardMessageDialog>(account);
            Assert.Contains(none.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "当前账号没有其它终端的数据可供下载。");
            none.Close();
            // The click's handler ends (buttons enabled again) before its window closes.
            await Until(() => roaming.IsEnabled);
            account.Close();

            // 终端 B：同一用户登录，下载漫游 → 飞机、配置、黑盒子及其文件回到本机
            StartTerminal(Path.Combine(home, "terminal-b"));
            await SubmitAsync(new LoginViewModel(Api()), "roamer", "secret1");
            // Terminal B starts without the files, so finding them afterwards proves the download
            // wrote them.
            Assert.False(File.Exists(ConfigFile()));
            account = new AccountManageWindow(Api());
            account.Show();
            roaming = ButtonOf(account, "下载漫游");
            await Until(() => roaming.IsEnabled);
            Click(roaming);
            var done = await OwnedAsync<Window>(account);
            Assert.Contains(done.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text == "下载漫游完成");
            Assert.Contains(done.GetLogicalDescendants().OfType<TextBlock>(), t => t.Text?.StartsWith("已从 1 个其它终端下载数据") == true);

            using (var db = MainWindow.CreateClientDb()!)
            {
                Assert.Equal("漫游 5寸", db.Aircrafts.Single(a => a.AircraftId == aircraft.AircraftId).DisplayName);
                Assert.Equal("ROAM", db.BfConfigs.Single(c => c.ConfigId == config.ConfigId).CraftName);
                Assert.Equal("csv", db.BlackBoxes.Single(b => b.BlackBoxId == blackbox.BlackBoxId).FileFormat);
            }
            Assert.Equal(cli, File.ReadAllText(ConfigFile()));
            var analyzer = new BlackBoxAnalyzer();
            Assert.True(await analyzer.LoadFileAsync(BlackboxFile()));
            // Two frames, one for each data row of the CSV written on terminal A.
            Assert.Equal(2, analyzer.Statistics.TotalFrames);
            done.Close();
            await Until(() => roaming.IsEnabled);
            account.Close();
        }
        finally
        {
            // Returns to the shared home and logs out so later tests in the collection start from
            // it.
            StartTerminal(home);
            LocalUserContext.ClearLoginSession();
        }
    }

    [AvaloniaFact]
    public async Task ScoresOfSyncedAircraft_ComeBackIntoTheHangar()
    {
        await BackendStandIn.StartAsync();
        var aircraft = new AircraftRecord { HardwareId = "STM32H743-SCORE", DisplayName = "评分 7寸" };
        using (var db = MainWindow.CreateClientDb()!)
        {
            // A single config scored 4 makes an average of 4 for the aircraft.
            db.AddRange(aircraft, new BfConfigRecord { AircraftId = aircraft.AircraftId, UserScore = 4 });
            db.SaveChanges();
        }
        await new DataSyncService(Api()).SyncAllAsync();

        var mw = new MainWindow();
        mw.Show();
        // The test waits for the hangar list to show this aircraft with that average after
        // navigation.
        mw.OnNavigationRequested("myhangar");
        await Until(() => mw.ViewModel.HangarAircrafts.Any(a => a.AircraftId == aircraft.AircraftId && a.AvgScore == 4));
    }

    /// <summary>
    /// A plain Fact: this test opens no window and calls the services directly.
    /// </summary>
    [Fact]
    public async Task UploadWhileServerIsDown_IsQueued_AndSentOnTheNextSync()
    {
        // Port 0 lets the system pick a free port; stopping the listener leaves nothing on it, so
        // connections there are refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        Environment.SetEnvironmentVariable("GARDETRO_SERVER", $"http://127.0.0.1:{((IPEndPoint)closed.LocalEndpoint).Port}");
        closed.Stop();
        var queue = Path.Combine(LocalUserContext.UserDir, "_sync_queue.txt");
        var aircraft = new AircraftRecord { HardwareId = "STM32F722-QUEUE", DisplayName = "排队 3寸" };
        using (var db = MainWindow.CreateClientDb()!)
        {
            db.Add(aircraft);
            db.SaveChanges();
        }

        // 编辑后的即时同步（FireSyncAircraft 所跑的）连不上服务端 → 进重试队列
        await new DataSyncService(Api()).SyncOneAircraftAsync(aircraft.AircraftId);
        // A failed upload is recorded as aircraft|id|id in the retry queue file.
        Assert.Contains($"aircraft|{aircraft.AircraftId}|{aircraft.AircraftId}", File.ReadAllLines(queue));

        await BackendStandIn.StartAsync();
        var api = Api();
        await new DataSyncService(api).SyncAllAsync();

        // After the next sync succeeds, the queue file is gone rather than left empty.
        Assert.False(File.Exists(queue));
        // Asking for this device's roaming data only shows the queued aircraft reached the server
        // from this terminal.
        var data = JsonDocument.Parse(await api.GetRoamingDataRawAsync(ownDeviceOnly: true)).RootElement.GetProperty("data");
        Assert.Contains(data.GetProperty("aircrafts").EnumerateArray(), a => a.GetProperty("hardwareId").GetString() == aircraft.HardwareId);
    }
}
