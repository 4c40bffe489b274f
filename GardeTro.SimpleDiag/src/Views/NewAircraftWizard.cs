/*
 * Runs a four-step modal dialog that collects an aircraft's type, basic specs, rating and flight
 * scenes. On confirm, it stores a new AircraftRecord in the local SQLite database and, when a CLI
 * configuration was captured, a copy of that configuration file. ShowAsync keeps all wizard state
 * in local variables that the step callbacks capture. Step 1 loads the reference lists on its
 * first successful entry, step 2 rebinds and pre-fills the combos from the chosen type, step 3
 * builds the scene checkboxes, and step 4 copies control values back into the locals and renders a
 * summary. After a confirmed close, the record is built from those locals, saved on the thread
 * pool, and a rating call and a sync notification follow. Static helpers build the repeated form
 * chrome, match combo selections, and handle database access, file copying and hashing.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.UI.Dialogs;
using Microsoft.EntityFrameworkCore;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// 新增飞机向导 (SimpleDiag)
/// 4步向导: 选择机型 → 基础信息 → 评价与场景 → 确认提交
/// </summary>
public static class NewAircraftWizard
{
    /// <summary>
    /// Sentinel id for the synthetic self-built list entry. A selected item carrying this id is
    /// treated as no drone type at all. ApplyFilters always keeps it, and the match counts subtract
    /// one for it.
    /// </summary>
    private const string CustomBuildId = "__custom__";
    /// <summary>
    /// Type id passed to the cached brands query. The same text also forms the suffix of the
    /// "brands_" cache key used by both fallback paths in LoadServerDataAsync, so the constant and
    /// those keys must be changed together.
    /// </summary>
    private const string RtfMfrTypeId = "b0100000-0000-0000-0000-000000000001";

    /// <summary>
    /// 显示新增飞机向导
    /// </summary>
    /// <param name="owner">父窗口</param>
    /// <param name="hardwareId">飞控硬件ID (只读)</param>
    /// <param name="firmwareVariant">固件类型</param>
    /// <param name="firmwareVersion">固件版本</param>
    /// <param name="boardName">飞控板名称</param>
    /// <param name="cliConfig">CLI配置 (可为null, 表示仅硬件信息)</param>
    /// <returns>创建后的飞机记录, null=用户取消</returns>
    public static async Task<AircraftRecord?> ShowAsync(
        Window owner,
        string hardwareId,
        string? firmwareVariant,
        string? firmwareVersion,
        string? boardName,
        FlightCliConfig? cliConfig,
        string tempFilePath,
        int? activePidProfile = null,
        int? activeRateProfile = null)
    {
        // ========== 数据 ==========
        var apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());

        // 数据缓存
        List<DroneTypeItem> droneTypes = [];
        // Each reference list starts empty and is filled in place by LoadServerDataAsync. Controls
        // and lambdas created below hold these exact instances, so the lists are cleared and
        // refilled rather than reassigned.
        List<BrandItem> brands = [];
        List<FrameTypeItem> frameTypes = [];
        List<FrameStructureItem> frameStructures = [];
        List<PropSizeItem> propSizes = [];
        List<FrameNameItem> frameNames = [];
        List<FlightSceneItem> scenes = [];
        List<BatteryItem> batteries = [];
        List<VtxItem> vtxs = [];
        List<ReceiverItem> receivers = [];
        List<AntennaItem> antennas = [];
        List<MotorItem> motors = [];
        List<PropellerItem> propellers = [];
        // Batteries ticked in step 2. Because this set lives outside the per-cell-count checkbox
        // panel, ticks survive switching the cell-count filter. On save, the set is serialized as
        // a JSON list of BatteryId values, or stored as null when it is empty.
        var selectedBatterySet = new HashSet<BatteryItem>();

        // 向导选择状态
        DroneTypeItem? selectedDroneType = null;
        // Pre-fills the name from the CLI craft name when it is non-blank. Otherwise the name
        // starts empty, which lets step 1 fill it from the chosen drone type's display name.
        string aircraftName = !string.IsNullOrWhiteSpace(cliConfig?.CraftName) ? cliConfig!.CraftName! : "";
        BrandItem? selectedBrand = null;
        FrameTypeItem? selectedFrameType = null;
        FrameStructureItem? selectedFrameStructure = null;
        PropSizeItem? selectedPropSize = null;
        FrameNameItem? selectedFrameName = null;
        // Filled from the chosen drone type and its typical motor and propeller when step 1 exits,
        // and reset to null for a self-built aircraft. Step 2 copies each value into its text box
        // only when the value is present.
        int? autoWeight = null;
        int? autoBlades = null;
        int? autoMotorKV = null;
        string? autoStatorSize = null;
        VtxItem? selectedVtx = null;
        ReceiverItem? selectedReceiver = null;
        AntennaItem? selectedAntenna = null;
        // Scene checkboxes add and remove items here. On save, the CodeIDs are serialized as JSON
        // for the aircraft and as strings for the config record.
        var selectedSceneSet = new HashSet<FlightSceneItem>();
        // Mirrors the slider value, in the range 0–10. Zero means unrated: Score is then stored as
        // null and no rating request is sent.
        int droneTypeScore = 0;

        // 保存用户输入的备注
        var notes = "";

        // 硬件信息（优先使用 CLI 配置中的值）
        var firmwareType = cliConfig?.FirmwareType ?? firmwareVariant ?? "Betaflight";
        var effectiveFirmwareVersion = cliConfig?.FirmwareVersion ?? firmwareVersion ?? "";
        var effectiveBoardName = cliConfig?.BoardName ?? boardName ?? "";

        // Becomes true only when the whole server load finishes without throwing. Step 1's onEnter
        // reloads and rebuilds its UI whenever the flag is still false, so a failed load is
        // retried each time the user returns to step 1.
        bool dataLoaded = false;
        string loadError = "";

        // 从服务端加载
        async Task LoadServerDataAsync()
        {
            // All thirteen requests are started before the single await, so they run concurrently
            // instead of one after another.
            try
            {
                // 并行加载 13 项基础数据
                var dtTask = apiClient.GetDroneTypesCachedAsync();
                var bTask = apiClient.GetBrandsCachedAsync(RtfMfrTypeId);
                var ftTask = apiClient.GetFrameTypesCachedAsync();
                var fsTask = apiClient.GetFrameStructuresCachedAsync();
                var psTask = apiClient.GetPropSizesCachedAsync();
                var fnTask = apiClient.GetFrameNamesCachedAsync();
                var scTask = apiClient.GetScenesCachedAsync();
                var btTask = apiClient.GetBatteriesCachedAsync();
                var vtTask = apiClient.GetVtxCachedAsync();
                var rxTask = apiClient.GetReceiversCachedAsync();
                var anTask = apiClient.GetAntennasCachedAsync();
                // Motors and propellers use the non-cached request methods, unlike the other
                // eleven lists.
                var moTask = apiClient.GetMotorsAsync();
                var prTask = apiClient.GetPropellersAsync();

                // Task.WhenAll throws as soon as any request faults after all finish. Control then
                // jumps to the catch block before any result below is copied, so a single failure
                // discards every server result from this attempt.
                await Task.WhenAll(dtTask, bTask, ftTask, fsTask, psTask, fnTask, scTask, btTask, vtTask, rxTask, anTask, moTask, prTask);

                // A list is replaced only when its response carries non-null Data. A null response
                // or null Data leaves the list as it was, which on first load means empty.
                if (dtTask.Result?.Data != null) { droneTypes.Clear(); droneTypes.AddRange(dtTask.Result.Data); }
                if (bTask.Result?.Data != null) { brands.Clear(); brands.AddRange(bTask.Result.Data); }
                if (ftTask.Result?.Data != null) { frameTypes.Clear(); frameTypes.AddRange(ftTask.Result.Data); }
                if (fsTask.Result?.Data != null) { frameStructures.Clear(); frameStructures.AddRange(fsTask.Result.Data); }
                if (psTask.Result?.Data != null) { propSizes.Clear(); propSizes.AddRange(psTask.Result.Data); }
                if (fnTask.Result?.Data != null) { frameNames.Clear(); frameNames.AddRange(fnTask.Result.Data); }
                if (scTask.Result?.Data != null) { scenes.Clear(); scenes.AddRange(scTask.Result.Data); }
                if (btTask.Result?.Data != null) { batteries.Clear(); batteries.AddRange(btTask.Result.Data); }
                if (vtTask.Result?.Data != null) { vtxs.Clear(); vtxs.AddRange(vtTask.Result.Data); }
                if (rxTask.Result?.Data != null) { receivers.Clear(); receivers.AddRange(rxTask.Result.Data); }
                if (anTask.Result?.Data != null) { antennas.Clear(); antennas.AddRange(anTask.Result.Data); }
                if (moTask.Result?.Data != null) { motors.Clear(); motors.AddRange(moTask.Result.Data); }
                if (prTask.Result?.Data != null) { propellers.Clear(); propellers.AddRange(prTask.Result.Data); }

                // 诊断日志：确认数据已加载
                FileLogger.Log($"[AutoFill] 数据加载完成: droneTypes={droneTypes.Count}, brands={brands.Count}, frameTypes={frameTypes.Count}, frameStructures={frameStructures.Count}, propSizes={propSizes.Count}, frameNames={frameNames.Count}, scenes={scenes.Count}, batteries={batteries.Count}, vtxs={vtxs.Count}, receivers={receivers.Count}, antennas={antennas.Count}, motors={motors.Count}, propellers={propellers.Count}");
                // Counts drone types with a BrandId, for the log only. The step 1 brand filter
                // drops every type without a matching BrandId, so this number shows how many types
                // a brand filter can ever return.
                var withBrand = droneTypes.Count(dt => !string.IsNullOrEmpty(dt.BrandId));
                FileLogger.Log($"[AutoFill] BrandId诊断: {withBrand}/{droneTypes.Count} 个机型有BrandId");

                // 服务端返回空时，从 DictionaryCacheService 加载连线缓存作为 fallback
                if (droneTypes.Count == 0)
                    LoadFromCache(droneTypes, "drone-types");
                // Only seven of the thirteen lists have a cache fallback. Batteries, VTX,
                // receivers, antennas, motors and propellers stay empty when the server returns
                // nothing for them.
                if (brands.Count == 0)
                    LoadFromCache(brands, "brands_b0100000-0000-0000-0000-000000000001");
                if (frameTypes.Count == 0)
                    LoadFromCache(frameTypes, "frame-types");
                if (frameStructures.Count == 0)
                    LoadFromCache(frameStructures, "frame-structures");
                if (propSizes.Count == 0)
                    LoadFromCache(propSizes, "prop-sizes");
                if (frameNames.Count == 0)
                    LoadFromCache(frameNames, "frame-names");
                if (scenes.Count == 0)
                    LoadFromCache(scenes, "scenes");

                // Set after the fallbacks run, so a successful call that returned empty data still
                // counts as loaded and is not retried.
                dataLoaded = true;
            }
            catch (Exception ex)
            {
                // The message is kept, but dataLoaded stays false, so the next entry into step 1
                // tries the server again.
                loadError = ex.Message;
                // 失败时从连线缓存加载
                if (droneTypes.Count == 0)
                    LoadFromCache(droneTypes, "drone-types");
                // The same seven lists fall back to the cache. LoadFromCache appends rather than
                // replaces, so the Count == 0 guards keep a retry from duplicating entries.
                if (brands.Count == 0)
                    LoadFromCache(brands, "brands_b0100000-0000-0000-0000-000000000001");
                if (frameTypes.Count == 0)
                    LoadFromCache(frameTypes, "frame-types");
                if (frameStructures.Count == 0)
                    LoadFromCache(frameStructures, "frame-structures");
                if (propSizes.Count == 0)
                    LoadFromCache(propSizes, "prop-sizes");
                if (frameNames.Count == 0)
                    LoadFromCache(frameNames, "frame-names");
                if (scenes.Count == 0)
                    LoadFromCache(scenes, "scenes");
            }
        }

        // ========== Step1 机型选择 ==========
        var loadingPanel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "⏳ 正在从服务端加载机型数据...", FontSize = 14,
                        Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            }
        };

        // Its ItemsSource is replaced with fresh lists, both by step 1's onEnter and by every
        // ApplyFilters run. Step 1's onExit reads the selected item from here.
        var droneTypeListBox = new ListBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            SelectionMode = SelectionMode.Single,
            DisplayMemberBinding = new Binding("DisplayName")
        };

        // 筛选控件
        var filterFrameTypeCombo = new ComboBox
        {
            DisplayMemberBinding = new Binding("DisplayName"),
            MinWidth = 120, PlaceholderText = "全部机架类型"
        };
        // The four filter combos receive their items only after loading. Each list is headed by an
        // "all" entry with an empty id, which ApplyFilters treats as no constraint.
        var filterBrandCombo = new ComboBox
        {
            DisplayMemberBinding = new Binding("DisplayName"),
            MinWidth = 120, PlaceholderText = "全部品牌"
        };
        var filterFrameStructCombo = new ComboBox
        {
            DisplayMemberBinding = new Binding("DisplayName"),
            MinWidth = 130, PlaceholderText = "全部机架结构"
        };
        var filterPropSizeCombo = new ComboBox
        {
            DisplayMemberBinding = new Binding("DisplayName"),
            MinWidth = 100, PlaceholderText = "全部桨尺寸"
        };
        // Shows the number of matching drone types, excluding the self-built entry.
        var filterCountText = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The unfiltered source: the self-built entry first, then every loaded drone type.
        // ApplyFilters always filters from this list, not from the list box's current items, so
        // widening a filter brings back hidden types.
        List<DroneTypeItem> allDroneTypeItems = [];

        // 筛选事件绑定完成标志
        bool reactiveBound = false;

        // Stays hidden until step 1's data is loaded. It is then moved into step1Inner and made
        // visible.
        var filterRow = new StackPanel
        {
            Spacing = 8,
            IsVisible = false,
            Children =
            {
                new TextBlock { Text = "🔍 快速筛选", FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8b949e")) },
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Children = { filterFrameTypeCombo, filterBrandCombo, filterFrameStructCombo, filterPropSizeCombo, filterCountText }
                }
            }
        };

        // Holds only the loading notice until the first successful load, which replaces it with
        // the info text, filter row and list box.
        var step1Inner = new StackPanel { Spacing = 12, Margin = new Thickness(8), Children = { loadingPanel } };
        var scrollStep1 = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = step1Inner
        };

        void ApplyFilters()
        {
            // A null selection or an "all" entry with an empty id leaves its criterion
            // unconstrained.
            var ftSel = filterFrameTypeCombo.SelectedItem as FrameTypeItem;
            var bSel = filterBrandCombo.SelectedItem as BrandItem;
            var fsSel = filterFrameStructCombo.SelectedItem as FrameStructureItem;
            var psSel = filterPropSizeCombo.SelectedItem as PropSizeItem;

            // 诊断日志
            FileLogger.Log($"[Filter] ApplyFilters 触发: FT={ftSel?.DisplayName ?? "NULL"}({ftSel?.FrameTypeId ?? ""}), Brand={bSel?.DisplayName ?? "NULL"}({bSel?.BrandId ?? ""}), FS={fsSel?.DisplayName ?? "NULL"}({fsSel?.FrameStructureId ?? ""}), PS={psSel?.DisplayName ?? "NULL"}({psSel?.PropSizeId ?? ""}), allItems={allDroneTypeItems.Count}");

            int ftMatch = 0, bMatch = 0, fsMatch = 0, psMatch = 0;
            // The criteria combine with AND. For example, frame type X with brand B keeps only
            // types whose FrameTypeId is X and whose BrandId is B.
            var filtered = allDroneTypeItems.Where(dt =>
            {
                // The self-built entry always passes, so the user can still choose it when no
                // defined type matches.
                if (dt.DroneTypeId == CustomBuildId) return true;
                // A frame-type filter applies only when something is selected and its id is
                // non-empty. This makes the "all" entry a no-op.
                if (ftSel != null && !string.IsNullOrEmpty(ftSel.FrameTypeId) && dt.FrameTypeId != ftSel.FrameTypeId) return false;
                if (!string.IsNullOrEmpty(fsSel?.FrameStructureId) && dt.FrameStructureId != fsSel.FrameStructureId) return false;
                if (!string.IsNullOrEmpty(psSel?.PropSizeId) && dt.PropSizeId != psSel.PropSizeId) return false;
                // When a brand is chosen, types without that BrandId are dropped. bMatch counts
                // only the types that reach this check and match.
                if (!string.IsNullOrEmpty(bSel?.BrandId))
                {
                    if (dt.BrandId == bSel.BrandId) bMatch++;
                    else return false;
                }
                ftMatch++; fsMatch++; psMatch++;
                return true;
            }).ToList();

            // Assigns a new list on every run, so the list box always reflects the latest
            // criteria.
            droneTypeListBox.ItemsSource = filtered;
            // For example, if 4 items survive, 1 is the self-built entry and 3 are real matches.
            // Before loading the list is empty, cnt is −1, and the text is cleared.
            int cnt = filtered.Count - 1; // exclude custom item
            filterCountText.Text = cnt >= 0 ? $"匹配 {cnt} 个机型" : "";

            // The denominator subtracts the self-built entry from the full item count.
            FileLogger.Log($"[Filter] 筛选完成: 结果 {filtered.Count} 项 | 品牌命中 {bMatch}/{allDroneTypeItems.Count - 1}");
        }

        // ========== Step2 基础信息 ==========
        var nameBox = new TextBox { Text = aircraftName, PlaceholderText = "飞机名称" };
        // Starts bound to the live lists while they are still empty. Step 2's onEnter rebinds it
        // to a copy once the data exists.
        var brandCombo = new ComboBox
        {
            ItemsSource = brands, DisplayMemberBinding = new Binding("DisplayName"),
            HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "选择品牌"
        };
        var frameTypeCombo = new ComboBox
        {
            ItemsSource = frameTypes, DisplayMemberBinding = new Binding("DisplayName"),
            HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "选择机架类型"
        };
        var frameStructCombo = new ComboBox
        {
            ItemsSource = frameStructures, DisplayMemberBinding = new Binding("DisplayName"),
            HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "选择机架结构"
        };
        var propSizeCombo = new ComboBox
        {
            ItemsSource = propSizes, DisplayMemberBinding = new Binding("DisplayName"),
            HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "选择桨尺寸"
        };
        // A synthetic "other" entry appended to every frame-name list. Choosing it stores
        // FrameNameSlug as "other".
        var frameNameOther = new FrameNameItem { FrameNameId = "other", Slug = "other", DisplayName = "其它" };
        // Frame-maker brands shown by frameBrandCombo. Step 2's onEnter refills this list with
        // brands that own at least one frame name.
        List<BrandItem> frameBrands = [];
        var frameBrandCombo = new ComboBox
        {
            ItemsSource = frameBrands, DisplayMemberBinding = new Binding("DisplayName"),
            HorizontalAlignment = HorizontalAlignment.Stretch, PlaceholderText = "按机架厂商筛选（可选）"
        };
        // Not editable, so a selection can only come from the list. The list always ends with the
        // "other" entry.
        var frameNameCombo = new ComboBox
        {
            ItemsSource = new List<FrameNameItem> { frameNameOther }, DisplayMemberBinding = new Binding("DisplayName"),
            HorizontalAlignment = HorizontalAlignment.Stretch, IsEditable = false, PlaceholderText = "选择机架型号"
        };
        // Built here while frameNames is still empty, because loading happens later in step 1.
        // Step 2's onEnter clears and refills it from the loaded frame names.
        var allFrameNames = new List<FrameNameItem>(frameNames);

        // 防止联动事件重入
        int _filterGuard = 0;

        // 按机架厂商和桨尺寸筛选机架型号列表
        void FilterFrameNames()
        {
            // A counter-based guard: a nested call made while a filter pass is running returns at
            // once. The finally block decrements it even if the pass throws.
            if (_filterGuard > 0) return; // 防止重入
            _filterGuard++;
            try
            {
                var fbSel = frameBrandCombo.SelectedItem as BrandItem;
                var psSel = propSizeCombo.SelectedItem as PropSizeItem;
                // The frame-brand and prop-size filters combine with AND. With neither selected,
                // every frame name passes.
                IEnumerable<FrameNameItem> filtered = allFrameNames;
                if (fbSel != null && !string.IsNullOrEmpty(fbSel.BrandId))
                    filtered = filtered.Where(f => f.BrandId == fbSel.BrandId);
                if (psSel != null && !string.IsNullOrEmpty(psSel.PropSizeId))
                    filtered = filtered.Where(f => f.PropSizeId == psSel.PropSizeId);

                var list = filtered.ToList();
                // 追加"其它"选项
                list.Add(frameNameOther);
                if (frameNameCombo.ItemsSource != list)
                {
                    // 保留当前选择
                    var currentSel = frameNameCombo.SelectedItem as FrameNameItem;
                    // Assigning a new ItemsSource can clear the selection. The previous item is
                    // restored only when that same entry is present in the new list.
                    frameNameCombo.ItemsSource = list;
                    if (currentSel != null && list.Contains(currentSel))
                        frameNameCombo.SelectedItem = currentSel;
                }
            }
            finally { _filterGuard--; }
        }

        // The frame-name list is recomputed when either the frame-brand or the prop-size dropdown
        // closes.
        frameBrandCombo.DropDownClosed += (_, _) => FilterFrameNames();
        propSizeCombo.DropDownClosed += (_, _) => FilterFrameNames();

        // 常用电池
        var batteryCellCountCombo = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderText = "选择电芯数 (1S-6S)"
        };
        var batteryCheckPanel = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, IsVisible = false };
        var selectedBatteryPanel = new WrapPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0)
        };

        // 电池电芯数变化 → 过滤勾选面板
        batteryCellCountCombo.SelectionChanged += (_, _) =>
        {
            // The panel is rebuilt from scratch on every cell-count change.
            batteryCheckPanel.Children.Clear();
            var selectedCc = batteryCellCountCombo.SelectedItem as string;
            // With no cell count selected, the panel is hidden and stays empty.
            if (string.IsNullOrEmpty(selectedCc)) { batteryCheckPanel.IsVisible = false; return; }

            // Matches by exact string equality on CellCount, such as "4S".
            var filtered = batteries.Where(b => b.CellCount == selectedCc).ToList();
            foreach (var bat in filtered)
            {
                // When DisplayName is null, the label is composed from cell count, capacity,
                // discharge rate and battery type. The box starts ticked if this battery is
                // already in selectedBatterySet.
                var cb = new CheckBox
                {
                    Content = bat.DisplayName ?? $"{bat.CellCount} {bat.BatteryCapacity}mAh {bat.DischargeRate} {bat.BatteryType}",
                    Tag = bat,
                    Margin = new Thickness(0, 2, 16, 2),
                    IsChecked = selectedBatterySet.Contains(bat),
                };
                // The handler is attached after IsChecked has been initialized. Restoring ticks
                // for batteries already in the set therefore does not toggle them again.
                cb.IsCheckedChanged += (_, _) => ToggleBatterySelection(cb, bat, selectedBatterySet, selectedBatteryPanel);
                batteryCheckPanel.Children.Add(cb);
            }
            // Hidden when no battery has the chosen cell count.
            batteryCheckPanel.IsVisible = filtered.Count > 0;
        };

        // 硬件信息（只读）
        var hardwareIdBox = new TextBox
        {
            Text = hardwareId, IsReadOnly = true,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
            Background = new SolidColorBrush(Color.Parse("#0d1117")),
            BorderBrush = new SolidColorBrush(Color.Parse("#21262d"))
        };
        // Trimmed so an empty version leaves no trailing space. For example, "Betaflight" plus an
        // empty version shows just "Betaflight".
        var firmwareBox = new TextBox
        {
            Text = (firmwareType + " " + effectiveFirmwareVersion).Trim(), IsReadOnly = true,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
            Background = new SolidColorBrush(Color.Parse("#0d1117")),
            BorderBrush = new SolidColorBrush(Color.Parse("#21262d"))
        };
        var boardNameBox = new TextBox
        {
            Text = effectiveBoardName, IsReadOnly = true,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
            Background = new SolidColorBrush(Color.Parse("#0d1117")),
            BorderBrush = new SolidColorBrush(Color.Parse("#21262d"))
        };

        // 动力系统
        var txtBlades = new TextBox { Watermark = "如 2/3/4", HorizontalAlignment = HorizontalAlignment.Stretch };
        // The text boxes take free text. ParseInt turns anything blank or non-numeric into null
        // both in the summary and in the saved record.
        var txtMotorKV = new TextBox { Watermark = "如 19600", HorizontalAlignment = HorizontalAlignment.Stretch };
        // Parsed as an integer when saved, so "0802" is stored as 802.
        var txtStatorSize = new TextBox { Watermark = "如 0802", HorizontalAlignment = HorizontalAlignment.Stretch };
        var txtWeight = new TextBox { Watermark = "整机重量（克），如 350", HorizontalAlignment = HorizontalAlignment.Stretch };

        // 飞控配置摘要
        var cliSummary = BuildCliSummary(cliConfig);
        // Hidden when there is no CLI config. Its text is computed once, from the config passed
        // in.
        var cliSummaryBorder = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#0d1117")),
            BorderBrush = new SolidColorBrush(Color.Parse("#1f6feb33")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            IsVisible = cliConfig != null,
            Child = new TextBlock
            {
                Text = cliSummary, FontSize = 12,
                Foreground = new SolidColorBrush(Color.Parse("#7ee787")),
                LineHeight = 20, TextWrapping = Avalonia.Media.TextWrapping.Wrap
            }
        };

        // The step 2 form is a vertical stack. The optional CLI summary card comes first, then
        // name and read-only hardware fields, frame selections, power-system inputs, weight and
        // the battery picker.
        var scrollStep2 = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 4, 0),
            Content = new StackPanel
            {
                Spacing = 14, Margin = new Thickness(8),
                Children = {
                    new Border
                    {
                        // The outer card is hidden together with the inner summary when no CLI
                        // config was given.
                        Background = new SolidColorBrush(Color.Parse("#161b22")),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16),
                        IsVisible = cliConfig != null,
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children = {
                                new TextBlock { Text = "📋 飞控配置摘要", FontSize = 13,
                                    Foreground = new SolidColorBrush(Color.Parse("#8b949e")) },
                                cliSummaryBorder
                            }
                        }
                    },
                    MakeFormField("飞机名称", nameBox),
                    MakeFormField("硬件ID（只读）", hardwareIdBox, "从飞控自动获取"),
                    MakeFormField("固件信息（只读）", firmwareBox),
                    MakeFormField("飞控板（只读）", boardNameBox),
                    new Grid
                    {
                        ColumnDefinitions = ColumnDefinitions.Parse("*,12,*"),
                        Children = {
                            MakeFormField("机架类型", frameTypeCombo).WithGridColumn(0),
                            MakeFormField("尺寸", propSizeCombo).WithGridColumn(2)
                        }
                    },
                    MakeFormField("机架结构", frameStructCombo),
                    MakeFormField("机架厂商", frameBrandCombo, "按厂商品牌过滤机架型号"),
                    MakeFormField("机架型号", frameNameCombo, "从预设选择"),
                    new TextBlock { Text = "⚡ 动力系统（标准机型自动带入）", FontSize = 13,
                        Foreground = new SolidColorBrush(Color.Parse("#8b949e")) },
                    new Grid
                    {
                        ColumnDefinitions = ColumnDefinitions.Parse("*,12,*,12,*"),
                        Children = {
                            MakeFormField("桨叶数量", txtBlades).WithGridColumn(0),
                            MakeFormField("电机KV", txtMotorKV).WithGridColumn(2),
                            MakeFormField("电机尺寸", txtStatorSize).WithGridColumn(4)
                        }
                    },
                    MakeFormField("飞行重量", txtWeight, "整机起飞重量，单位克"),
                    new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#161b22")),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children = {
                                MakeHeaderPanel(new List<Control>
                                {
                                    new TextBlock { Text = "🔋 常用电池", FontSize = 13,
                                        Foreground = new SolidColorBrush(Color.Parse("#8b949e")) },
                                    new TextBlock { Text = "(选择电芯数后勾选常用电池)", FontSize = 11,
                                        Foreground = new SolidColorBrush(Color.Parse("#484f58")),
                                        VerticalAlignment = VerticalAlignment.Center }
                                }),
                                batteryCellCountCombo,
                                batteryCheckPanel,
                                selectedBatteryPanel
                            }
                        }
                    }
                }
            }
        };

        // ========== Step3 评分滑块 ==========
        var scoreSlider = new Slider
        {
            Minimum = 0, Maximum = 10, Value = 0, TickFrequency = 1, IsSnapToTickEnabled = true,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        // Shows "unrated" in grey at 0 and the score in cyan above 0. The slider handler keeps it
        // updated.
        var scoreText = new TextBlock
        {
            Text = "未评分", FontSize = 18, FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        scoreSlider.ValueChanged += (_, _) =>
        {
            // With snapping to ticks every 1 between 0 and 10, the cast always yields a whole
            // score in that range.
            var v = (int)scoreSlider.Value;
            droneTypeScore = v;
            scoreText.Text = v == 0 ? "未评分" : $"{v} 分";
            scoreText.Foreground = new SolidColorBrush(Color.Parse(v == 0 ? "#8b949e" : "#00d4ff"));
        };

        // ========== Step3 场景多选 ==========
        var sceneContainer = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        // Built when step 3 is entered, from the scenes step 1 loaded; once built, they stay.
        void BuildSceneCheckBoxes()
        {
            // Checkboxes are built only once. Later entries into step 3 keep the existing ticks.
            if (sceneContainer.Children.Count > 0) return;
            // 如果 scenes 为空但缓存有数据，从缓存重新加载
            var scenesForUi = scenes.Count > 0 ? scenes
                : (DictionaryCacheService.GetCached<FlightSceneItem>("scenes") ?? []);
            foreach (var sc in scenesForUi)
            {
                var cb = new CheckBox
                {
                    Content = sc.DisplayName, Tag = sc,
                    Margin = new Thickness(0, 4, 16, 4)
                };
                cb.IsCheckedChanged += (_, _) =>
                {
                    // Adds or removes by the item stored in Tag. Because the set is a HashSet,
                    // repeated toggles cannot create duplicates.
                    if (cb.IsChecked == true && cb.Tag is FlightSceneItem ci) selectedSceneSet.Add(ci);
                    else if (cb.Tag is FlightSceneItem sci) selectedSceneSet.Remove(sci);
                };
                sceneContainer.Children.Add(cb);
            }
        }

        // Step 1's onExit shows this section only when a defined drone type was chosen, and hides
        // it again for a self-built aircraft.
        var droneTypeScoreSection = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#161b22")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            IsVisible = false, // 选择具体机型后才显示
            Child = new StackPanel
            {
                Spacing = 10,
                Children = {
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = {
                        new TextBlock { Text = "⭐", FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
                        new TextBlock { Text = "机型评分", FontSize = 14, FontWeight = FontWeight.SemiBold,
                            Foreground = new SolidColorBrush(Color.Parse("#c9d1d9")), VerticalAlignment = VerticalAlignment.Center }
                    }},
                    new TextBlock { Text = "您选择了预定义机型，请为其打分（1-10分，0表示暂不评分）",
                        FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                    scoreText, scoreSlider
                }
            }
        };
        // Step 3 stacks the drone-type rating card above the flight-scene card.
        var scrollStep3 = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 14, Margin = new Thickness(8),
                Children = {
                    droneTypeScoreSection,
                    new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#161b22")),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16),
                        Child = new StackPanel
                        {
                            Spacing = 10,
                            Children = {
                                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = {
                                    new TextBlock { Text = "🎯", FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
                                    new TextBlock { Text = "飞行场景", FontSize = 14, FontWeight = FontWeight.SemiBold,
                                        Foreground = new SolidColorBrush(Color.Parse("#c9d1d9")), VerticalAlignment = VerticalAlignment.Center }
                                }},
                                new TextBlock { Text = "选择最常用的飞行场景（可多选）",
                                    FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#8b949e")) },
                                sceneContainer
                            }
                        }
                    }
                }
            }
        };

        // ========== Step4 备注 ==========
        var noteBox = new TextBox
        {
            AcceptsReturn = true, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Height = 100, PlaceholderText = "输入飞机备注（可选）"
        };
        // Cleared and repopulated by BuildSummary each time step 4 is entered.
        var summaryPanel = new StackPanel { Spacing = 8 };
        var scrollStep4 = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Spacing = 14, Margin = new Thickness(8),
                Children = {
                    new Border
                    {
                        Background = new SolidColorBrush(Color.Parse("#161b22")),
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(16),
                        Child = new StackPanel
                        {
                            Spacing = 8,
                            Children = {
                                new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = {
                                    new TextBlock { Text = "✅", FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
                                    new TextBlock { Text = "确认信息", FontSize = 14, FontWeight = FontWeight.SemiBold,
                                        Foreground = new SolidColorBrush(Color.Parse("#c9d1d9")), VerticalAlignment = VerticalAlignment.Center }
                                }},
                                summaryPanel
                            }
                        }
                    },
                    MakeFormField("备注（可选）", noteBox)
                }
            }
        };

        // ========== 创建向导 ==========
        var wizard = StandardWizardDialog.Create(
            "新增飞机", owner, "✈\uFE0F", 760, 780)
            .ShowMinimizeButton(false)
            .ShowMaximizeButton(false)
            .WithFinishText("创建飞机");

        // Step 1: 机型选择
        wizard.AddStep("选择机型", scrollStep1, onEnter: async _ =>
            {
                // True only on the first entry, or after a failed load. A successful load builds
                // the step 1 UI exactly once.
                if (!dataLoaded)
                {
                    // When this returns, the lists hold server data, cached fallback data, or
                    // nothing.
                    await LoadServerDataAsync();

                    // 初始化筛选 ComboBox 数据源
                    filterFrameTypeCombo.ItemsSource = WithAllItem(frameTypes, () => new FrameTypeItem { FrameTypeId = "", DisplayName = "全部类型", CodeID = 0 });
                    // WithAllItem returns new lists, so the "all" entries are never inserted into
                    // the shared reference lists.
                    filterBrandCombo.ItemsSource = WithAllItem(brands, () => new BrandItem { BrandId = "", DisplayName = "全部品牌", Id = 0 });
                    filterFrameStructCombo.ItemsSource = WithAllItem(frameStructures, () => new FrameStructureItem { FrameStructureId = "", DisplayName = "全部结构", CodeID = 0 });
                    filterPropSizeCombo.ItemsSource = WithAllItem(propSizes, () => new PropSizeItem { PropSizeId = "", DisplayName = "全部尺寸", CodeID = 0 });
                    // Index 0 selects the "all" entry of each filter. These handlers run on
                    // DropDownClosed, so this programmatic selection triggers no filter pass, and
                    // the initial list is assigned directly below instead.
                    filterFrameTypeCombo.SelectedIndex = 0;
                    filterBrandCombo.SelectedIndex = 0;
                    filterFrameStructCombo.SelectedIndex = 0;
                    filterPropSizeCombo.SelectedIndex = 0;

                    // 绑定筛选事件（一次性，用 DropDownClosed 而非 SelectionChanged）
                    if (!reactiveBound)
                    {
                        // Prevents handlers from being attached twice when the load is retried
                        // after a failure.
                        reactiveBound = true;
                        filterFrameTypeCombo.DropDownClosed += (_, _) => ApplyFilters();
                        filterBrandCombo.DropDownClosed += (_, _) => ApplyFilters();
                        filterFrameStructCombo.DropDownClosed += (_, _) => ApplyFilters();
                        filterPropSizeCombo.DropDownClosed += (_, _) => ApplyFilters();
                        FileLogger.Log("[Filter] 筛选事件已绑定（4个ComboBox DropDownClosed）");
                    }

                    // 填充机型列表
                    allDroneTypeItems.Clear();
                    // The self-built entry is inserted first, which matches the default
                    // SelectedIndex 0 and the cnt − 1 arithmetic in ApplyFilters.
                    allDroneTypeItems.Add(new DroneTypeItem { DroneTypeId = CustomBuildId, DisplayName = "🔧 自组飞机" });
                    allDroneTypeItems.AddRange(droneTypes);
                    // A copy is bound, so later filtered lists never share an instance with
                    // allDroneTypeItems.
                    droneTypeListBox.ItemsSource = allDroneTypeItems.ToList();
                    droneTypeListBox.SelectedIndex = 0; // 自组飞机为默认选中
                    // Counts only the real drone types, since the self-built entry is not in
                    // droneTypes.
                    var total = droneTypes.Count;
                    filterCountText.Text = total > 0 ? $"匹配 {total} 个机型" : "";

                    // 清空 Step1 加载提示并构建完整UI
                    step1Inner.Children.Clear();
                    // Replaces the loading notice with the final step 1 layout.
                    step1Inner.Children.Add(MakeInfoText("选择飞机的机型，如果没有合适的机型，选择「自组飞机」"));
                    step1Inner.Children.Add(filterRow);
                    step1Inner.Children.Add(droneTypeListBox);
                    filterRow.IsVisible = true; // 数据加载完成后显示筛选行
                }
            },
            onExit: w =>
            {
                // 捕获当前选择的机型
                var sel = droneTypeListBox.SelectedItem as DroneTypeItem;
                // The self-built entry maps to null. Every later step treats null as a custom
                // build.
                selectedDroneType = sel?.DroneTypeId == CustomBuildId ? null : sel;

                // 自动填充规格信息
                if (selectedDroneType != null)
                {
                    FileLogger.Log($"[AutoFill] 选中机型: {selectedDroneType.DisplayName}, DroneTypeId={selectedDroneType.DroneTypeId}");
                    FileLogger.Log($"[AutoFill] 机型关联字段: FrameTypeId={selectedDroneType.FrameTypeId}, FrameNameId={selectedDroneType.FrameNameId}, FrameStructureId={selectedDroneType.FrameStructureId}, PropSizeId={selectedDroneType.PropSizeId}");
                    // Only the first five tuple elements are used. The VTX, receiver and antenna
                    // slots are always null and are resolved by id below.
                    var (autoBrand, autoFrameType, autoFrameStructure, autoPropSize, autoFrameName, _, _, _)
                        = AutoFillFromDroneType(selectedDroneType, brands, frameTypes, frameStructures, propSizes, frameNames);
                    selectedBrand = autoBrand;
                    selectedFrameType = autoFrameType;
                    selectedFrameStructure = autoFrameStructure;
                    selectedPropSize = autoPropSize;
                    selectedFrameName = autoFrameName;

                    // 按 GUID 匹配典型图传/接收机/天线
                    if (!string.IsNullOrEmpty(selectedDroneType.TypicalVtxId))
                        selectedVtx = vtxs.FirstOrDefault(v => v.VtxId == selectedDroneType.TypicalVtxId);
                    // Each typical part is looked up by id only when the type names one. The
                    // lookup yields null when the id is absent from the loaded list, for example
                    // after a failed load.
                    if (!string.IsNullOrEmpty(selectedDroneType.TypicalReceiverId))
                        selectedReceiver = receivers.FirstOrDefault(r => r.ReceiverId == selectedDroneType.TypicalReceiverId);
                    if (!string.IsNullOrEmpty(selectedDroneType.TypicalAntennaId))
                        selectedAntenna = antennas.FirstOrDefault(a => a.AntennaId == selectedDroneType.TypicalAntennaId);

                    // Comes straight from the drone type. Step 4 and the save use it only when the
                    // weight box does not parse.
                    autoWeight = selectedDroneType.Weight;
                    MotorItem? autoMotor = null;
                    PropellerItem? autoProp = null;
                    if (!string.IsNullOrEmpty(selectedDroneType.TypicalMotorId))
                        autoMotor = motors.FirstOrDefault(m => m.MotorId == selectedDroneType.TypicalMotorId);
                    if (!string.IsNullOrEmpty(selectedDroneType.TypicalPropellerId))
                        autoProp = propellers.FirstOrDefault(p => p.PropellerId == selectedDroneType.TypicalPropellerId);
                    // Blade count comes from the typical propeller; KV and stator size come from
                    // the typical motor. Each stays null when its part was not found.
                    autoBlades = autoProp?.Blades;
                    autoMotorKV = autoMotor?.KV;
                    autoStatorSize = autoMotor?.StatorSize;

                    FileLogger.Log($"[AutoFill] 匹配结果: Brand={selectedBrand?.DisplayName ?? "NULL"}, FrameType={selectedFrameType?.DisplayName ?? "NULL"}, FrameStructure={selectedFrameStructure?.DisplayName ?? "NULL"}, PropSize={selectedPropSize?.DisplayName ?? "NULL"}, FrameName={selectedFrameName?.DisplayName ?? "NULL"}, Vtx={selectedVtx?.DisplayName ?? "NULL"}, Receiver={selectedReceiver?.DisplayName ?? "NULL"}, Antenna={selectedAntenna?.DisplayName ?? "NULL"}, Weight={autoWeight}, Blades={autoBlades}, MotorKV={autoMotorKV}, StatorSize={autoStatorSize}");

                    // The type's name is used only when the name box is blank, so a CLI craft name
                    // or a user-typed name is kept.
                    if (string.IsNullOrWhiteSpace(nameBox.Text) && !string.IsNullOrWhiteSpace(selectedDroneType.DisplayName))
                        nameBox.Text = selectedDroneType.DisplayName;

                    droneTypeScoreSection.IsVisible = true;
                }
                else
                {
                    // For a self-built aircraft, the auto values are cleared so step 2 does not
                    // re-fill stale numbers. Text already in the boxes stays.
                    autoWeight = null;
                    autoBlades = null;
                    autoMotorKV = null;
                    autoStatorSize = null;
                    droneTypeScoreSection.IsVisible = false;
                }
            },
            onValidate: w =>
            {
                // Step1 无需验证
                _ = droneTypeListBox.SelectedItem;
                // Always passes. Selecting nothing is treated the same as choosing the self-built
                // entry.
                return true;
            }
        );

        // Step 2: 基础信息
        wizard.AddStep("基础信息", scrollStep2, onEnter: w =>
        {
            // 控件只创建一次，需要在 onEnter 中重新绑定 ItemsSource 到最新加载的数据
            // 并刷新自动填充的显示值
            FileLogger.Log($"[AutoFill] Step2 OnEnter 重新绑定ItemsSource: brands={brands.Count}, frameTypes={frameTypes.Count}, structures={frameStructures.Count}, propSizes={propSizes.Count}, frameNames={frameNames.Count}, batteries={batteries.Count}");

            // 重新绑定 ItemsSource
            brandCombo.ItemsSource = brands.ToList();
            // Rebinding to fresh copies makes each combo pick up the loaded data. The copies keep
            // the source order, so an index found in the source list selects the same item here.
            frameTypeCombo.ItemsSource = frameTypes.ToList();
            frameStructCombo.ItemsSource = frameStructures.ToList();
            propSizeCombo.ItemsSource = propSizes.ToList();

            // ========== 机架厂商筛选：只保留有机架型号的品牌 ==========
            var brandIdsInFrames = frameNames
                .Where(f => !string.IsNullOrEmpty(f.BrandId))
                .Select(f => f.BrandId)
                .Distinct()
                .ToHashSet();
            // Filled with brands that own at least one frame name, sorted by display name.
            frameBrands.Clear();
            frameBrands.AddRange(brands
                .Where(b => brandIdsInFrames.Contains(b.BrandId))
                .OrderBy(b => b.DisplayName));
            // 若为空则回退到全部品牌
            if (frameBrands.Count == 0 && brands.Count > 0)
            {
                // If no brand owns a frame name, all brands are offered instead of an empty list.
                frameBrands.AddRange(brands.OrderBy(b => b.DisplayName));
            }
            // Bound to a copy, so later edits to frameBrands do not change the combo's current
            // items.
            frameBrandCombo.ItemsSource = frameBrands.ToList();

            // 重置机架型号为全部，避免缓存导致过滤异常
            frameNameCombo.ItemsSource = new List<FrameNameItem>(frameNames) { frameNameOther };
            // Refills the snapshot that FilterFrameNames filters from, now that frameNames is
            // loaded.
            allFrameNames.Clear();
            allFrameNames.AddRange(frameNames);

            // Filled only on the first entry. Later entries keep the existing cell-count list and
            // its selection.
            if (batteryCellCountCombo.ItemsSource == null || !(batteryCellCountCombo.ItemsSource is List<string>))
            {
                // Sorted by length first, then by text. For example, {"6S", "1S", "12S"} becomes
                // "1S", "6S", "12S", so two-digit counts come last.
                batteryCellCountCombo.ItemsSource = batteries
                    .Select(b => b.CellCount)
                    .Distinct()
                    .OrderBy(c => c.Length)
                    .ThenBy(c => c)
                    .ToList();
            }

            // Redraws the chips for batteries picked on an earlier visit to this step.
            if (selectedBatterySet.Count > 0) RebuildSelectedBatteryPanel(selectedBatteryPanel, selectedBatterySet);

            // 异步执行自动匹配（等待布局完成后再设置 SelectedIndex）
            if (selectedDroneType != null)
            {
                // Fire-and-forget. It waits 80 ms and then selects items by index in the combos
                // just rebound. frameNameCombo's list is frameNames followed by "other", so its
                // indexes line up with the frameNames list passed in.
                _ = AutoFillComboBoxesAsync(
                    brandCombo, brands, selectedBrand,
                    frameTypeCombo, frameTypes, selectedFrameType,
                    frameStructCombo, frameStructures, selectedFrameStructure,
                    propSizeCombo, propSizes, selectedPropSize,
                    frameNameCombo, frameNames, selectedFrameName);

                // 延迟后按厂商/尺寸刷新机架型号列表
                _ = Task.Run(async () =>
                {
                    // The 250 ms delay is longer than the 80 ms in AutoFillComboBoxesAsync, so the
                    // frame-name filter runs after frame brand and prop size may have been set.
                    // The dispatcher call moves it back to the UI thread.
                    await Task.Delay(250);
                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        // Any exception from this delayed pass is swallowed, so it never reaches
                        // the task.
                        try { FilterFrameNames(); } catch { }
                    });
                });
            }
            else
            {
                // 自组机型时必须清除上一次选择的残留值
                // （selectedBrand 保留是合理的因为品牌无关联关系，但机架类型/结构/尺寸必须清除）
                frameTypeCombo.SelectedIndex = -1;
                // Clears frame type, structure and prop size left over from an earlier defined
                // type. The brand combo is not touched.
                frameStructCombo.SelectedIndex = -1;
                propSizeCombo.SelectedIndex = -1;
            }

            // 回填动力系统参数
            if (autoBlades.HasValue && txtBlades.Text != autoBlades.ToString())
                txtBlades.Text = autoBlades.ToString();
            // Each box is overwritten only when an auto value exists and differs from the current
            // text. A missing value leaves what the user typed.
            if (autoMotorKV.HasValue && txtMotorKV.Text != autoMotorKV.ToString())
                txtMotorKV.Text = autoMotorKV.ToString();
            if (!string.IsNullOrEmpty(autoStatorSize) && txtStatorSize.Text != autoStatorSize)
                txtStatorSize.Text = autoStatorSize;
            if (autoWeight.HasValue && txtWeight.Text != autoWeight.ToString())
                txtWeight.Text = autoWeight.ToString();
        },
        onValidate: w =>
        {
            // A blank name blocks moving on. The box gets a red border and keyboard focus.
            if (string.IsNullOrWhiteSpace(nameBox.Text))
            {
                nameBox.BorderBrush = new SolidColorBrush(Color.Parse("#ff4757"));
                nameBox.Focus();
                return false;
            }
            // On success the red border is replaced with the normal accent colour.
            nameBox.BorderBrush = new SolidColorBrush(Color.Parse("#00d4ff"));
            return true;
        });

        // Step 3: 评价与场景
        wizard.AddStep("评价与场景", scrollStep3, onEnter: _ => BuildSceneCheckBoxes());

        // Step 4: 确认
        wizard.AddStep("确认提交", scrollStep4, onEnter: w =>
        {
            // Captured on entry, before anything is typed on this page. The saved record reads
            // noteBox.Text directly, so notes typed here are still stored.
            notes = noteBox.Text ?? "";
            aircraftName = nameBox.Text?.Trim() ?? "";
            // The current combo selections replace the values auto-filled in step 1, so manual
            // changes in step 2 win. A combo with nothing selected yields null.
            selectedBrand = brandCombo.SelectedItem as BrandItem;
            selectedFrameType = frameTypeCombo.SelectedItem as FrameTypeItem;
            selectedFrameStructure = frameStructCombo.SelectedItem as FrameStructureItem;
            selectedPropSize = propSizeCombo.SelectedItem as PropSizeItem;
            selectedFrameName = frameNameCombo.SelectedItem as FrameNameItem;
            // The summary weight prefers the typed value over the type's weight. The other
            // power-system numbers come only from the text boxes.
            BuildSummary(summaryPanel, aircraftName, hardwareId,
                selectedDroneType, selectedBrand, selectedFrameType, selectedFrameStructure,
                selectedPropSize, selectedFrameName,
                selectedBatterySet, selectedSceneSet, droneTypeScore, notes,
                firmwareType, effectiveFirmwareVersion, effectiveBoardName,
                ParseInt(txtWeight.Text) ?? autoWeight,
                ParseInt(txtBlades.Text), ParseInt(txtMotorKV.Text), ParseInt(txtStatorSize.Text),
                selectedVtx, selectedReceiver, selectedAntenna);
        });

        // Only a result of exactly true counts as confirmation. False or null is handled as a
        // cancel.
        var result = await wizard.ShowAsync();

        // On cancel, the temporary CLI file is deleted and null is returned, so nothing is saved.
        if (result != true)
        {
            // 清理临时文件
            if (tempFilePath != null && File.Exists(tempFilePath))
            {
                // A failed delete is ignored, so cancelling always returns null.
                try { File.Delete(tempFilePath); } catch { }
            }
            return null;
        }

        // 创建 AircraftRecord 并保存到数据库
        try
        {
            // 优先使用已选机架型号的 Slug，
            // 否则使用机架 ComboBox 的 Text
            var effectiveFrameNameSlug = selectedFrameName?.Slug
                ?? frameNameCombo?.Text?.Trim() ?? "";
            // Blank hardware id, board name, frame slug and notes become empty or null. Scenes and
            // batteries are stored as JSON lists, for example "[3,7]" for scene CodeIDs 3 and 7. A
            // zero score becomes null, and the weight falls back to the type's weight.
            var record = new AircraftRecord
            {
                DisplayName = aircraftName,
                HardwareId = string.IsNullOrWhiteSpace(hardwareId) ? "" : hardwareId.Trim(),
                DroneTypeId = selectedDroneType?.DroneTypeId,
                BoardName = string.IsNullOrWhiteSpace(effectiveBoardName) ? null : effectiveBoardName.Trim(),
                BrandId = selectedBrand?.BrandId,
                FrameNameSlug = string.IsNullOrWhiteSpace(effectiveFrameNameSlug) ? null : effectiveFrameNameSlug,
                FrameTypeCodeID = selectedFrameType?.CodeID,
                FrameStructureCodeID = selectedFrameStructure?.CodeID,
                PropSizeCodeID = selectedPropSize?.CodeID,
                FlightScenes = selectedSceneSet.Count > 0
                    ? System.Text.Json.JsonSerializer.Serialize(selectedSceneSet.Select(s => s.CodeID).ToList())
                    : null,
                FirmwareType = firmwareType,
                FirmwareVersion = effectiveFirmwareVersion,
                Score = droneTypeScore > 0 ? droneTypeScore : null,
                Weight = ParseInt(txtWeight.Text) ?? autoWeight,
                Blades = ParseInt(txtBlades.Text),
                MotorKV = ParseInt(txtMotorKV.Text),
                StatorSize = ParseInt(txtStatorSize.Text),
                BatterySetting = selectedBatterySet.Count > 0
                    ? System.Text.Json.JsonSerializer.Serialize(selectedBatterySet.Select(b => b.BatteryId).ToList())
                    : null,
                Notes = string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text.Trim(),
                IsPublished = false,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // Runs on the thread pool. If CreateDb returns null, nothing is written, but the
            // wizard still continues and returns the record.
            await Task.Run(() => SaveAircraftToDb(record));

            // 保存配置文件
            if (cliConfig != null && !string.IsNullOrWhiteSpace(tempFilePath))
            {
                // Saved only when both a config and a temp file path are present. Scene CodeIDs
                // are passed as strings and the active profile numbers are passed through
                // unchanged. record.AircraftId is read after the aircraft save.
                await Task.Run(() => SaveCliConfigToDb(record.AircraftId, cliConfig, tempFilePath,
                    selectedSceneSet.Select(s => s.CodeID.ToString()).ToList(),
                    activePidProfile, activeRateProfile));
            }

            // 异步写入机型评分
            // 仅在 droneTypeScore > 0 时发送，且 selectedDroneType 必须是非自组机型
            if (selectedDroneType != null && droneTypeScore > 0 && !string.IsNullOrEmpty(selectedDroneType.DroneTypeId))
                _ = apiClient.RateDroneTypeAsync(selectedDroneType.DroneTypeId, droneTypeScore);

            // 通知同步
            DataSyncService.FireSyncAircraft(record.AircraftId);

            // Returns the record even though the rating call started above may still be running.
            return record;
        }
        catch (Exception ex)
        {
            // Falls back to the outer message when there is no inner exception. In that case the
            // dialog shows the same message twice.
            var detail = ex.InnerException?.Message ?? ex.Message;
            // On failure the user sees the error and null is returned, the same value as a cancel.
            await StandardMessageDialog.ShowErrorAsync(owner, $"创建失败: {ex.Message}\n{detail}", "错误");
            return null;
        }
    }

    // ========== UI 构建方法 ==========

    static Border MakeFormField(string label, Control input, string? hint = null)
    {
        // 字段标签要明显对应输入框
        var headerChildren = new List<Control>
        {
            new TextBlock { Text = label, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#8b949e")) }
        };
        // The optional hint is shown after the label in parentheses and in a dimmer colour.
        if (hint != null)
        {
            headerChildren.Add(new TextBlock
            {
                Text = $"({hint})",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.Parse("#484f58")),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // Every field sits in the same dark rounded card, with its header row above the input
        // control.
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#161b22")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 8,
                Children = { MakeHeaderPanel(headerChildren), input }
            }
        };
    }

    /// <summary>
    /// Lays out the given controls left to right in the order of the list.
    /// </summary>
    static StackPanel MakeHeaderPanel(List<Control> headerChildren)
    {
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8 };
        foreach (var child in headerChildren) panel.Children.Add(child);
        return panel;
    }

    /// <summary>
    /// Dim, wrapping explanatory text with a small bottom margin.
    /// </summary>
    static TextBlock MakeInfoText(string text) => new()
    {
        Text = text, FontSize = 13,
        Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// 构建机型列表
    /// </summary>
    static void BuildDroneTypeList(
        ListBox listBox,
        List<DroneTypeItem> droneTypes,
        DroneTypeItem? currentSelection,
        ScrollViewer step1Content,
        Border loadingPanel,
        WrapPanel? filterRow = null)
    {
        // Builds the same list shape as step 1's onEnter: the self-built entry first, then the
        // given types, with index 0 selected.
        var items = new List<DroneTypeItem>();

        // 自组机型选项
        items.Add(new DroneTypeItem
        {
            DroneTypeId = CustomBuildId,
            DisplayName = "🔧 自组飞机",
        });

        items.AddRange(droneTypes);

        listBox.ItemsSource = items;

        // 默认选中自组飞机
        listBox.SelectedIndex = 0;
    }

    /// <summary>
    /// 生成带"全部"选项（位于首位）的新列表
    /// </summary>
    static List<T> WithAllItem<T>(List<T> source, Func<T> allItemFactory) where T : class
    {
        // The capacity is preset to one more than the source count. For example, 5 frame types
        // give a 6-item list with the "all" entry at index 0.
        var list = new List<T>(source.Count + 1) { allItemFactory() };
        list.AddRange(source);
        return list;
    }

    /// <summary>
    /// 异步自动匹配 ComboBox（等待布局周期后再赋值 SelectedIndex）
    /// </summary>
    static async Task AutoFillComboBoxesAsync(
        ComboBox brandCombo, List<BrandItem> brands, BrandItem? selectedBrand,
        ComboBox frameTypeCombo, List<FrameTypeItem> frameTypes, FrameTypeItem? selectedFrameType,
        ComboBox frameStructCombo, List<FrameStructureItem> frameStructures, FrameStructureItem? selectedFrameStructure,
        ComboBox propSizeCombo, List<PropSizeItem> propSizes, PropSizeItem? selectedPropSize,
        ComboBox frameNameCombo, List<FrameNameItem> frameNames, FrameNameItem? selectedFrameName)
    {
        // Waits before setting SelectedIndex, so the just-assigned ItemsSource is in place when
        // the selection is made.
        await Task.Delay(80); // 等待 Avalonia 布局周期

        // Each combo is matched against the source list it was rebound from, in the fixed order
        // brand, frame type, structure, prop size, frame name.
        SetComboBoxSelection(brandCombo, brands, selectedBrand);
        SetComboBoxSelection(frameTypeCombo, frameTypes, selectedFrameType);
        SetComboBoxSelection(frameStructCombo, frameStructures, selectedFrameStructure);
        SetComboBoxSelection(propSizeCombo, propSizes, selectedPropSize);
        SetComboBoxSelection(frameNameCombo, frameNames, selectedFrameName);

        FileLogger.Log($"[AutoFill] AsyncAutoFill 完成: BrandIdx={brandCombo.SelectedIndex}, FrameTypeIdx={frameTypeCombo.SelectedIndex}, StructIdx={frameStructCombo.SelectedIndex}, PropIdx={propSizeCombo.SelectedIndex}, FrameNameIdx={frameNameCombo.SelectedIndex}");
    }

    /// <summary>
    /// 通过 ComboBox.SelectedIndex 设置选中项
    /// </summary>
    static void SetComboBoxSelection<T>(ComboBox combo, List<T> itemsSource, T? target)
    {
        // A null target clears the selection with index −1.
        if (target == null)
        {
            combo.SelectedIndex = -1;
            return;
        }

        // IndexOf finds the target by equality within the given source list. The combo is expected
        // to hold its items in the same order.
        var idx = itemsSource.IndexOf(target);
        FileLogger.Log($"[AutoFill] SetComboBox: type={typeof(T).Name}, target={target}, indexOf={idx}, itemsCount={itemsSource.Count}");

        // A direct match sets the index and skips the name fallback.
        if (idx >= 0)
        {
            combo.SelectedIndex = idx;
            return;
        }

        // Fallback: 按 DisplayName 匹配
        var nameProp = typeof(T).GetProperty("DisplayName");
        // When the item type has a DisplayName property, a case-insensitive name match is tried.
        // This covers the target being an equal-named object that is not in the list.
        if (nameProp != null)
        {
            var targetName = nameProp.GetValue(target) as string;
            var fallbackIdx = itemsSource.FindIndex(x =>
                string.Equals(nameProp.GetValue(x) as string, targetName, StringComparison.OrdinalIgnoreCase));
            FileLogger.Log($"[AutoFill] SetComboBox fallback: targetName={targetName}, fallbackIdx={fallbackIdx}");
            // With no name match, the combo's current selection is left untouched.
            if (fallbackIdx >= 0) combo.SelectedIndex = fallbackIdx;
        }
    }

    /// <summary>
    /// Returns null for null, blank or non-integer text, and trims surrounding spaces before
    /// parsing. " 350 " gives 350, while "350g" gives null.
    /// </summary>
    static int? ParseInt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        return int.TryParse(text.Trim(), out var v) ? v : null;
    }

    /// <summary>
    /// 根据选中的机型自动匹配规格信息
    /// </summary>
    static (BrandItem? brand, FrameTypeItem? frameType, FrameStructureItem? frameStructure,
        PropSizeItem? propSize, FrameNameItem? frameName,
        VtxItem? vtx, ReceiverItem? receiver, AntennaItem? antenna)
        AutoFillFromDroneType(DroneTypeItem droneType,
            List<BrandItem> brands, List<FrameTypeItem> frameTypes,
            List<FrameStructureItem> frameStructures, List<PropSizeItem> propSizes,
            List<FrameNameItem> frameNames)
    {
        // 直接通过 droneType 的原始 Id 匹配
        BrandItem? brand = null;
        FrameTypeItem? frameType = null;
        FrameStructureItem? frameStructure = null;
        PropSizeItem? propSize = null;
        FrameNameItem? frameName = null;

        // 优先通过 FrameNameId 匹配机架名称，再推断品牌
        if (!string.IsNullOrEmpty(droneType.FrameNameId))
        {
            // The frame name is matched first because the brand is derived only from the frame
            // name's BrandId. A type without a matching frame name gets no brand.
            frameName = frameNames.FirstOrDefault(f => f.FrameNameId == droneType.FrameNameId);
            // The brand lookup runs only when the frame name exists and has a non-empty BrandId.
            if (frameName != null && !string.IsNullOrEmpty(frameName.BrandId))
                brand = brands.FirstOrDefault(b => b.BrandId == frameName.BrandId);
        }

        // 直接匹配 FrameType
        if (!string.IsNullOrEmpty(droneType.FrameTypeId))
            frameType = frameTypes.FirstOrDefault(f => f.FrameTypeId == droneType.FrameTypeId);
        // 直接匹配 FrameStructure
        if (!string.IsNullOrEmpty(droneType.FrameStructureId))
            frameStructure = frameStructures.FirstOrDefault(f => f.FrameStructureId == droneType.FrameStructureId);
        // 直接匹配 PropSize
        if (!string.IsNullOrEmpty(droneType.PropSizeId))
            propSize = propSizes.FirstOrDefault(p => p.PropSizeId == droneType.PropSizeId);

        // 图传/接收机/天线由调用方通过 GUID 匹配字段直接设置

        return (brand, frameType, frameStructure, propSize, frameName, null, null, null);
    }

    /// <summary>
    /// 构建摘要面板
    /// </summary>
    static void BuildSummary(StackPanel panel, string aircraftName, string hardwareId,
        DroneTypeItem? droneType,
        BrandItem? brand, FrameTypeItem? frameType, FrameStructureItem? frameStructure,
        PropSizeItem? propSize, FrameNameItem? frameName,
        HashSet<BatteryItem> batteries, HashSet<FlightSceneItem> scenes,
        int score, string notes, string firmwareType, string? firmwareVersion, string? boardName,
        int? autoWeight, int? blades, int? motorKV, int? statorSize,
        VtxItem? vtx, ReceiverItem? receiver, AntennaItem? antenna)
    {
        // Clears earlier rows so repeated visits to step 4 never stack up summaries.
        panel.Children.Clear();

        // Each row is a label with a colon, then a wrapping value, in an optional colour that
        // defaults to light text.
        void AddRow(string label, string value, string? color = null)
        {
            panel.Children.Add(new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = label + ":", FontSize = 13, Foreground = new SolidColorBrush(Color.Parse("#8b949e")), MinWidth = 80 },
                    new TextBlock { Text = value, FontSize = 13, Foreground = new SolidColorBrush(Color.Parse(color ?? "#e6edf3")), TextWrapping = Avalonia.Media.TextWrapping.Wrap }
                }
            });
        }

        AddRow("飞机名称", aircraftName, "#00d4ff");
        // A null drone type is shown as the self-built label.
        AddRow("机型", droneType?.DisplayName ?? "自组飞机");
        if (brand != null) AddRow("品牌", brand.DisplayName);
        if (frameType != null) AddRow("机架类型", frameType.DisplayName);
        if (frameStructure != null) AddRow("机架结构", frameStructure.DisplayName);
        if (propSize != null) AddRow("桨尺寸", propSize.DisplayName);
        if (frameName != null) AddRow("机架型号", frameName.DisplayName);
        // Optional rows appear only when a value exists, so an empty field adds no line.
        if (autoWeight.HasValue) AddRow("重量", $"{autoWeight}g");
        if (blades.HasValue) AddRow("桨叶数量", $"{blades}叶");
        if (motorKV.HasValue) AddRow("电机KV", $"{motorKV}");
        if (statorSize.HasValue) AddRow("电机尺寸", $"{statorSize}");
        if (vtx != null) AddRow("典型图传", vtx.DisplayName ?? $"{vtx.VtxType} {vtx.Slug}", "#00d4ff");
        if (receiver != null) AddRow("典型接收机", receiver.DisplayName ?? receiver.ReceiverType, "#00d4ff");
        if (antenna != null) AddRow("典型天线", antenna.DisplayName ?? antenna.AntennaType, "#00d4ff");
        // A battery without a display name is shown as cell count plus capacity, for example "4S
        // 1500mAh".
        if (batteries.Count > 0) AddRow("常用电池", string.Join(", ", batteries.Select(b => b.DisplayName ?? $"{b.CellCount} {b.BatteryCapacity}mAh")));

        // 硬件信息（来自飞控，只读）
        if (!string.IsNullOrWhiteSpace(firmwareVersion))
            AddRow("固件", $"{firmwareType} {firmwareVersion}");
        if (!string.IsNullOrWhiteSpace(boardName))
            AddRow("飞控板", boardName);
        // An id longer than 16 characters is cut to its first 16 plus "...". For example, a
        // 24-character id shows 16 characters and an ellipsis.
        if (!string.IsNullOrWhiteSpace(hardwareId))
            AddRow("硬件ID", hardwareId.Length > 16 ? hardwareId[..16] + "..." : hardwareId, "#484f58");

        if (scenes.Count > 0) AddRow("飞行场景", string.Join(", ", scenes.Select(s2 => s2.DisplayName)));
        if (score > 0) AddRow("机型评分", $"{score} 分", "#00d4ff");
        if (!string.IsNullOrWhiteSpace(notes)) AddRow("备注", notes);
    }

    /// <summary>
    /// 构建 CLI 配置摘要文本
    /// </summary>
    static string BuildCliSummary(FlightCliConfig? c)
    {
        // Returns an empty string without a config. The border showing this text is hidden in that
        // case anyway.
        if (c == null) return "";
        var sb = new System.Text.StringBuilder();

        if (!string.IsNullOrWhiteSpace(c.CraftName))
            sb.AppendLine($"✈ 名称: {c.CraftName}");
        if (!string.IsNullOrWhiteSpace(c.FirmwareType) && !string.IsNullOrWhiteSpace(c.FirmwareVersion))
            sb.AppendLine($"📦 固件: {c.FirmwareType} {c.FirmwareVersion}");
        if (!string.IsNullOrWhiteSpace(c.BoardName))
            sb.AppendLine($"🔧 飞控板: {c.BoardName}");
        if (!string.IsNullOrWhiteSpace(c.MotorPwmProtocol))
            sb.AppendLine($"⚡ 电机协议: {c.MotorPwmProtocol}");

        // PID
        sb.AppendLine($"🎛 PID: R[{c.P_Roll},{c.I_Roll},{c.D_Roll},{c.F_Roll}] P[{c.P_Pitch},{c.I_Pitch},{c.D_Pitch},{c.F_Pitch}]");
        // The PID line above always prints roll and pitch values, while the rates type is printed
        // as is.
        sb.AppendLine($"🎯 速率模式: {c.RatesType}");
        // At most eight features are listed. For example, 10 features show the first 8 followed by
        // "...".
        if (c.Features.Count > 0)
            sb.AppendLine($"🔧 功能: {string.Join(", ", c.Features.Take(8))}{(c.Features.Count > 8 ? "..." : "")}");
        // Each aux channel is written as its mode name and channel name joined by "@".
        if (c.AuxChannels.Count > 0)
            sb.AppendLine($"🎮 拨杆: {string.Join(", ", c.AuxChannels.Select(a => a.ModeName + "@" + a.ChannelName))}");

        // Trims the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 切换电池常用勾选
    /// </summary>
    static void ToggleBatterySelection(CheckBox cb, BatteryItem bat,
        HashSet<BatteryItem> selectedSet, WrapPanel chipPanel)
    {
        // A HashSet is used, so ticking an already selected battery does not add it twice.
        if (cb.IsChecked == true)
        {
            selectedSet.Add(bat);
        }
        else
        {
            selectedSet.Remove(bat);
        }
        // The chip row is rebuilt after every toggle so it matches the set.
        RebuildSelectedBatteryPanel(chipPanel, selectedSet);
    }

    /// <summary>
    /// 重建已选常用电池面板
    /// </summary>
    static void RebuildSelectedBatteryPanel(WrapPanel panel, HashSet<BatteryItem> selectedSet)
    {
        // The panel is rebuilt from scratch each time. It is hidden when the set is empty.
        panel.Children.Clear();
        panel.IsVisible = selectedSet.Count > 0;
        foreach (var bat in selectedSet)
        {
            var chip = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#00d4ff22")),
                BorderBrush = new SolidColorBrush(Color.Parse("#00d4ff")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(0, 2, 6, 2),
                Child = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = bat.DisplayName ?? $"{bat.CellCount} {bat.BatteryCapacity}mAh",
                            FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#00d4ff")),
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new Button
                    {
                        Content = "✕", Background = Brushes.Transparent,
                        Foreground = new SolidColorBrush(Color.Parse("#ff4757")), FontSize = 10,
                        Padding = new Thickness(2, 0),
                        Tag = bat,
                        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
                    }
                    }
                }
            };

            // Takes the chip's second child, the remove button, so its click handler can be
            // attached after the chip is built.
            var removeBtn = (chip.Child as StackPanel)?.Children.Count > 1
                ? (chip.Child as StackPanel)!.Children[1] as Button : null;
            if (removeBtn != null)
            {
                // Removes only this battery from the set and rebuilds the chips. The checkbox list
                // in the cell-count panel is not rebuilt.
                removeBtn.Click += (_, _) =>
                {
                    selectedSet.Remove(bat);
                    RebuildSelectedBatteryPanel(panel, selectedSet);
                };
            }

            panel.Children.Add(chip);
        }
    }

    // ========== 辅助方法 ==========

    static void SaveAircraftToDb(AircraftRecord aircraft)
    {
        // A null context means the database could not be opened. The method then returns without
        // saving and without throwing.
        var db = CreateDb();
        if (db == null) return;
        db.Aircrafts.Add(aircraft);
        // Throws on a database error. ShowAsync's catch turns that into an error dialog.
        db.SaveChanges();
    }

    /// <summary>
    /// Copies the captured CLI file into the aircraft's config folder and records its size and hash
    /// alongside the config metadata. It deletes the temp file only after the config row is saved.
    /// </summary>
    static void SaveCliConfigToDb(string aircraftId, FlightCliConfig cliConfig,
        string tempFilePath, List<string> sceneCodes,
        int? pidProfile = null, int? rateProfile = null)
    {
        var db = CreateDb();
        if (db == null) return;

        var record = new BfConfigRecord
        {
            AircraftId = aircraftId,
            CraftName = cliConfig.CraftName,
            PilotName = cliConfig.PilotName,
            FirmwareVersion = cliConfig.FirmwareVersion,
            FirmwareType = cliConfig.FirmwareType,
            BoardName = cliConfig.BoardName,
            ImportSource = "serial",
            ActivePidProfile = pidProfile,
            ActiveRateProfile = rateProfile,
            ScenesJson = sceneCodes.Count > 0
                ? System.Text.Json.JsonSerializer.Serialize(sceneCodes)
                : null,
            UploadedAt = DateTime.UtcNow
        };

        // Creates the per-aircraft folder if needed, then copies the file under a name taken from
        // the short form of ConfigId, overwriting any existing file.
        var destDir = LocalUserContext.GetLocalConfigsDir(aircraftId);
        Directory.CreateDirectory(destDir);
        var destPath = Path.Combine(destDir, LocalUserContext.ToShortId(record.ConfigId) + ".txt");
        File.Copy(tempFilePath, destPath, true);

        var fileInfo = new FileInfo(destPath);
        // Size and hash are read from the copied file, not from the temp file.
        record.FileSizeBytes = fileInfo.Length;
        // The hash is the lowercase hex form of SHA-256, always 64 characters.
        record.FileHash = ComputeFileHash(destPath);

        // The row is added only after the file copy succeeded, so a failed copy throws before
        // anything is written.
        db.BfConfigs.Add(record);
        db.SaveChanges();

        // 清理临时文件
        try { File.Delete(tempFilePath); } catch { }
    }

    /// <summary>
    /// Streams the file into SHA-256 and returns the hash as lowercase hexadecimal.
    /// </summary>
    static string ComputeFileHash(string filePath)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var stream = File.OpenRead(filePath);
        return Convert.ToHexString(sha256.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Creates the data directory and a SQLite context at the client database path. Any exception
    /// during setup returns null.
    /// </summary>
    static GardeTro.Comm.Client.Data.ClientDbContext? CreateDb()
    {
        try
        {
            Directory.CreateDirectory(LocalUserContext.CurrentDataDir);
            var options = new DbContextOptionsBuilder<GardeTro.Comm.Client.Data.ClientDbContext>()
                .UseSqlite($"Data Source={LocalUserContext.ClientDbPath}")
                .Options;
            return new GardeTro.Comm.Client.Data.ClientDbContext(options);
        }
        catch
        {
            return null;
        }
    }

    // ========== 默认数据 ==========

    static void LoadDefaultDroneTypes() { }

    static void LoadDefaultBrands() { }

    static void LoadDefaultFrameTypes() { }

    static void LoadDefaultFrameStructures() { }

    static void LoadDefaultPropSizes() { }

    static void LoadDefaultFrameNames() { }

    /// <summary>
    /// 从 DictionaryCacheService 加载缓存连线数据到列表中
    /// </summary>
    static void LoadFromCache<T>(List<T> list, string cacheKey) where T : class
    {
        // Passes int.MaxValue as the second argument. A null result leaves the list untouched.
        var cached = DictionaryCacheService.GetCached<T>(cacheKey, int.MaxValue);
        // Appends to the list without clearing it, so callers call this only when the list is
        // empty.
        if (cached != null)
        {
            foreach (var item in cached)
                list.Add(item);
        }
    }
}
