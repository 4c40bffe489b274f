/*
 * Holds the main window view model's plugin-manager list, plugin-market state, page navigation
 * flags and three flight-controller actions: receiver bind, device-info refresh and dataflash
 * erase. The list and market methods rebuild their bound observable collections from scratch on
 * each call and then set the matching status and flag properties, so the view sees one consistent
 * state. NavigateTo is the single place that switches CurrentPage and raises change notices for
 * every computed page flag. The device actions reach the live MSP link through the desktop main
 * window returned by GetMain, and they do nothing when that window is unavailable.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using GardeTro.Comm.Client;
using System.Collections.Generic;
using GardeTro.Comm.Client.Data;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using Microsoft.EntityFrameworkCore;
using GardeTro.Comm.Client.Dataflash;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm;
using GardeTro.UI;
using GardeTro.SimpleDiag.Views;

namespace GardeTro.SimpleDiag.ViewModels
{
    public partial class MainWindowViewModel : ObservableObject
    {
        /// <summary>刷新插件管理列表</summary>
        public void RefreshPluginManageList()
        {
            var pm = PluginManager;
            // The list is cleared before the null check, so a missing manager leaves an empty list
            // rather than stale entries.
            PluginManageList.Clear();

            if (pm == null)
            {
                PluginManageStatus = "插件管理器未初始化";
                HasInstalledPlugins = false;
                return;
            }

            foreach (var p in pm.AllPlugins)
            {
                // Unknown states fall back to the enum name, so a new PluginState value still
                // shows readable text.
                var stateText = p.State switch
                {
                    PluginState.Running => "运行中",
                    PluginState.Crashed => "已崩溃",
                    PluginState.Disabled => "已禁用",
                    PluginState.Error => "错误",
                    PluginState.Loaded => "已加载",
                    PluginState.Initialized => "已初始化",
                    _ => p.State.ToString()
                };

                // The colour switch gives Loaded, Initialized and any other unlisted state the
                // same fallback colour string.
                PluginManageList.Add(new PluginManageItem
                {
                    PluginKey = p.PluginKey,
                    Name = p.Manifest.Name,
                    Version = p.Manifest.Version,
                    Author = p.Manifest.Author,
                    Description = p.Manifest.Description,
                    State = p.State,
                    StateText = stateText,
                    StateColor = p.State switch
                    {
                        PluginState.Running => "#00ff88",
                        PluginState.Disabled => "#888888",
                        PluginState.Error => "#ff4757",
                        PluginState.Crashed => "#ff4757",
                        _ => "#ffa502"
                    },
                    IsEnabled = p.IsEnabled,
                    LocalGuid = p.LocalGuid,
                    InstallPath = p.InstallPath
                });
            }

            HasInstalledPlugins = PluginManageList.Count > 0;
            PluginManageStatus = HasInstalledPlugins
                ? $"共 {PluginManageList.Count} 个插件"
                : "没有安装任何插件 — 请从插件市场安装或从文件导入";
        }

        /// <summary>打开插件管理页面（设置弹窗中的"打开"按钮点击）</summary>
        public void OpenPluginManagePage()
        {
            // Refreshing first means the page opens with the current plugin states rather than
            // whatever was built last time.
            RefreshPluginManageList();
            NavigateTo("plugin-manage");
        }

        public bool IsSelectedAircraftNotVisible => !IsSelectedAircraftVisible;


        /// <summary>电机输出统一数组（+值 = CW 正转，-值 = CCW 反转）</summary>
        public int[] MotorOutputArray => _motorOutputArray;

        public void UpdateSelectedFileCount()
        {
            // A null DataflashFiles collection gives a count of 0 instead of throwing.
            SelectedFileCount = DataflashFiles?.Count(f => f.IsSelected) ?? 0;
        }

        private void LoadConfigsForAircraft(AircraftRecord? aircraft)
        {
            // Clearing first guarantees that a null aircraft, a null database or an exception all
            // leave no configs from a previously selected aircraft.
            ConfigList.Clear();
            if (aircraft == null) return;
            try
            {
                var db = ClientDbHelper.CreateDb();
                if (db == null) return;
                // Configs are filtered to the given aircraft and ordered newest first by
                // UploadedAt, so the first list entry is the latest upload.
                var configs = db.BfConfigs
                    .Where(c => c.AircraftId == aircraft.AircraftId)
                    .OrderByDescending(c => c.UploadedAt)
                    .ToList();
                foreach (var cfg in configs) ConfigList.Add(cfg);
            }
            catch (Exception)
            {
            }
        }


        public bool IsPageConnection => CurrentPage == "connection";
        public bool IsPageMyHangar => CurrentPage == "myhangar";
        public bool IsPageBlackbox => CurrentPage == "blackbox";
        public bool IsPageKnowledgeBase => CurrentPage == "knowledgebase";
        public bool IsPageCliToolBox => CurrentPage == "cli_tool_box";
        public CliToolBoxViewModel? CliToolBoxVM { get; set; }
        public bool IsPageLog => CurrentPage == "log";
        public bool IsPageSettings => CurrentPage == "settings";
        public bool IsPagePluginManage => CurrentPage == "plugin-manage";
        public bool IsPagePluginMarket => CurrentPage == "plugin-market";
        /// <summary>
        /// This is true on every page except My Hangar and plugin-provided content pages.
        /// </summary>
        public bool IsPageNormalBuiltin => !IsPageMyHangar && !IsPagePluginContent;

        // ==================== 插件市场 ViewModel 属性 ====================

        /// <summary>分类选项列表（ComboBox 绑定）</summary>
        public ObservableCollection<CategoryInfo> MarketCategories { get; } = new();

        /// <summary>更新分类列表</summary>
        public void LoadMarketCategories(IReadOnlyList<CategoryInfo> categories)
        {
            // Index 0 is the empty-key entry, which stands for all categories. The caller's
            // categories follow it in their given order.
            MarketCategories.Clear();
            // 首项固定为"全部分类"
            MarketCategories.Add(new CategoryInfo { Key = "", DisplayName = "全部分类" });
            foreach (var c in categories)
                MarketCategories.Add(c);
        }

        /// <summary>开始加载市场数据（显示加载指示器）</summary>
        public void BeginMarketLoad()
        {
            // The loading, error and empty flags are set so that only the loading indicator is
            // active while a request is in flight.
            IsMarketLoading = true;
            IsMarketError = false;
            IsMarketEmpty = false;
            MarketStatus = "正在连接插件市场...";
        }

        /// <summary>设置市场搜索结果列表</summary>
        public void SetMarketResults(
            IReadOnlyList<string> pluginIds,
            Func<string, string> getName,
            Func<string, string> getVersion,
            Func<string, string> getAuthor,
            Func<string, string> getDescription,
            Func<string, long> getDownloadCount,
            Func<string, List<string>?> getCategories,
            Func<string, bool> getIsOfficial,
            IReadOnlyDictionary<string, string> categoryDisplayNames,
            string serverUrl,
            IReadOnlyDictionary<string, string>? installedVersions = null)
        {
            MarketPluginList.Clear();
            // The display-name map is kept on the instance as well as being used below to
            // translate each plugin's category keys.
            _categoryDisplayNames = categoryDisplayNames;
            foreach (var pid in pluginIds)
            {
                // A plugin with no version gets "?", which cannot be parsed as a version.
                // IsNewerVersion then falls back to a text comparison for it.
                var ver = getVersion(pid) ?? "?";
                // When installedVersions is null, every plugin is treated as not installed.
                var iver = installedVersions?.GetValueOrDefault(pid);
                var catKeys = getCategories(pid) ?? new();
                // Category keys with no display name are shown as the raw key.
                var catNames = catKeys.Select(ck => categoryDisplayNames.GetValueOrDefault(ck, ck)).ToList();
                var item = new MarketPluginItem
                {
                    PluginId     = pid,
                    Name         = getName(pid) ?? pid,
                    Version      = ver,
                    Author       = getAuthor(pid) ?? "",
                    Description  = getDescription(pid) ?? "",
                    DownloadCount = getDownloadCount(pid),
                    Categories   = catNames,
                    IsOfficial   = getIsOfficial(pid),
                    InstalledVersion = iver,
                };
                // The install state and button are chosen in this order: no installed version
                // means Install, a newer market version means Update, and anything else, including
                // an older market version, means Installed with a disabled button.
                if (iver == null)
                {
                    item.InstallState = MarketPluginInstallState.NotInstalled;
                    item.ActionButtonText = "⬇ 安装";
                    item.ActionButtonClass = "primary-btn";
                    item.ActionButtonEnabled = true;
                }
                else if (IsNewerVersion(ver, iver))
                {
                    item.InstallState = MarketPluginInstallState.HasUpdate;
                    item.ActionButtonText = $"⬆ 更新至 v{ver}";
                    item.ActionButtonClass = "primary-btn";
                    item.ActionButtonEnabled = true;
                }
                else
                {
                    item.InstallState = MarketPluginInstallState.Installed;
                    item.ActionButtonText = "✓ 已安装";
                    item.ActionButtonClass = "secondary-btn";
                    item.ActionButtonEnabled = false;
                }
                MarketPluginList.Add(item);
            }

            MarketServerUrl = serverUrl;
            IsMarketLoading = false;
            // An empty pluginIds list gives the empty state and its message rather than an error.
            IsMarketEmpty = MarketPluginList.Count == 0;
            IsMarketError = false;
            MarketStatus = IsMarketEmpty ? "市场暂无可用插件" : $"共 {MarketPluginList.Count} 个可用插件";
        }

        /// <summary>比较两个语义化版本号，返回 v1 是否比 v2 新</summary>
        private static bool IsNewerVersion(string v1, string v2)
        {
            try
            {
                // Version.Parse compares numerically, so "1.10.0" against "1.9.0" gives 10 > 9 and
                // returns true.
                var a = Version.Parse(v1);
                var b = Version.Parse(v2);
                return a > b;
            }
            catch
            {
                // Strings that Version.Parse rejects are compared ordinally instead. For example,
                // "1.0-beta" against "1.0" is newer because it is longer with the same prefix, but
                // "1.10" against "1.9" is older because '1' sorts before '9'.
                return string.Compare(v1, v2, StringComparison.OrdinalIgnoreCase) > 0;
            }
        }

        /// <summary>设置市场连接失败状态</summary>
        public void SetMarketError(string errorMessage, string serverUrl)
        {
            // This is the error counterpart of SetMarketResults and clears loading and empty so
            // that only the error panel shows.
            IsMarketLoading = false;
            IsMarketError = true;
            IsMarketEmpty = false;
            MarketErrorMessage = errorMessage;
            MarketServerUrl = serverUrl;
            MarketStatus = "连接失败";
        }

        // ==================== 导航方法 ====================

        public void NavigateTo(string page)
        {
            CurrentPage = page;
            // Any page key starting with "plugin:" is treated as plugin content. Leaving such a
            // page drops PluginContent so the old plugin view is not kept.
            IsPagePluginContent = page.StartsWith("plugin:");
            if (!IsPagePluginContent)
            {
                PluginContent = null;
            }

            // The IsPage* properties are computed from CurrentPage, so they are refreshed by these
            // explicit notices. A new page flag is updated here only if a line for it is added to
            // this list.
            OnPropertyChanged(nameof(IsPageConnection));
            OnPropertyChanged(nameof(IsPageMyHangar));
            OnPropertyChanged(nameof(IsPageBlackbox));
            OnPropertyChanged(nameof(IsPageKnowledgeBase));
            OnPropertyChanged(nameof(IsPageCliToolBox));
            OnPropertyChanged(nameof(IsPageLog));
            OnPropertyChanged(nameof(IsPageSettings));
            OnPropertyChanged(nameof(IsPagePluginManage));
            OnPropertyChanged(nameof(IsPagePluginMarket));
            OnPropertyChanged(nameof(IsPageNormalBuiltin));
        }

        private static MainWindow? GetMain()
        {
            // This returns null outside a classic desktop lifetime or when the main window is not
            // a MainWindow. Every caller here then returns without doing anything.
            return (Application.Current?.ApplicationLifetime as
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow as MainWindow;
        }

        // ==================== 接收机绑定 ====================

        public async Task BindReceiverAsync()
        {
            var main = GetMain();
            if (main is null) return;
            var msp = main.Msp;
            // The bind command is only sent over an open connection. Otherwise the user gets a
            // warning toast and nothing is sent.
            if (msp is null || !msp.IsConnected)
            {
                main.ShowToast("请先连接飞控后再执行接收机对频", "warning");
                return;
            }
            main.Log("[Bind] 发送 MSP2_BETAFLIGHT_BIND (0x3000)");
            // The command is sent without waiting for or checking any reply, so the success toast
            // only confirms that it was sent.
            msp.SendBindCommand();
            main.ShowToast("已发送对频命令，接收机 LED 应快速闪烁，请在 60 秒内用遥控器完成对频", "success");
        }

        /// <summary>RC 数据有效性检测：>=2 个通道既非 0/885、又不在中立 1500±15 范围内才判为有效。</summary>
        private static bool HasValidRc(byte[]? rcPayload)
        {
            // At least 16 bytes are needed, which is eight channels at 2 bytes each. Bytes after
            // the first 16 are ignored.
            if (rcPayload is null || rcPayload.Length < 16) return false;
            int nonCenter = 0;
            for (int i = 0; i + 1 < rcPayload.Length && i < 16; i += 2)
            {
                // Each channel is little-endian. For example, bytes 0xDC 0x05 give 1500, which
                // falls in the centre band and is not counted.
                ushort v = (ushort)(rcPayload[i] | (rcPayload[i + 1] << 8));
                // A channel counts only if it is outside 1485–1515 inclusive and is neither 0 nor
                // 885. For example, 0xE8 0x03 gives 1000, which counts. Two such channels are
                // enough to make the data valid.
                if (v != 0 && (v < 1485 || v > 1515) && v != 885) nonCenter++;
            }
            return nonCenter >= 2;
        }

        public async Task RefreshDeviceInfoAsync()
        {
            // Reads the device info again the way connecting does.
            var main = GetMain();
            // This reuses the main window's info fetch, so it needs no connection check of its own
            // here.
            if (main is null) return;
            await main.FetchFlightControllerInfoAsync();
        }

        // ==================== 闪存擦除 ====================

        public async Task EraseBlackboxAsync()
        {
            var main = GetMain();
            if (main is null) return;
            var msp = main.Msp;
            // This check runs before the try block, so an early return never stops or restarts
            // telemetry.
            if (msp is null || !msp.IsConnected)
            {
                main.ShowToast("请先连接飞控后再擦除闪存", "warning");
                return;
            }

            main.Log("[Erase] 发送 MSP_DATAFLASH_ERASE (0x48) 擦除飞控闪存...");

            try
            {
                // 暂停遥测轮询，防止主循环干扰擦除后的摘要查询
                main.StopTelemetry();

                // 发送擦除命令（不等待应答）
                msp.SendMspCommand(72, null);
                // The erase command is fire-and-forget. Completion is detected only by polling the
                // summary command (70) named in these logs.
                main.Log("[Erase] 轮询 MSP_DATAFLASH_SUMMARY 等待擦除完成...");

                // 轮询摘要直到 ready=1（最多 60 秒）
                var startTime = DateTime.UtcNow;
                var timeout = TimeSpan.FromSeconds(60);
                bool erased = false;
                // The deadline is checked before each pass, and one pass can take 500 ms of delay
                // plus up to a 2000 ms request. The total wait can therefore run a little past 60
                // seconds.
                while (DateTime.UtcNow - startTime < timeout)
                {
                    await Task.Delay(500);
                    var resp = await msp.RequestMspDataAsync(70, 2000);
                    if (resp != null && resp.Length >= 1)
                    {
                        // Only bit 0 of the first summary byte is read as the ready flag. A null
                        // or empty reply is logged and the loop tries again.
                        bool ready = (resp[0] & 0x01) != 0;
                        main.Log($"[Erase] 摘要 flags=0x{resp[0]:X2} ready={ready}");
                        if (ready)
                        {
                            erased = true;
                            break;
                        }
                    }
                    else
                    {
                        main.Log("[Erase] 摘要查询失败，重试...");
                    }
                }

                // Running out of time without seeing the ready bit is reported as a timeout, not
                // as a failure of the command.
                if (erased)
                {
                    main.Log("[Erase] 闪存擦除完成");
                    main.ShowToast("黑盒子闪存已擦除", "success");
                }
                else
                {
                    main.Log("[Erase] 擦除超时（60s）");
                    main.ShowToast("擦除超时，请检查飞控连接", "error");
                }
            }
            catch (Exception ex)
            {
                main.Log("[Erase] 擦除失败: " + ex.Message);
                main.ShowToast("擦除失败: " + ex.Message, "error");
            }
            finally
            {
                // Telemetry restarts in every outcome after it was stopped: success, timeout or
                // exception.
                main.StartTelemetry();
            }
        }
    }
}
