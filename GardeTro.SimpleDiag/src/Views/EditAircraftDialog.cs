/*
 * Shows a modal editor for one aircraft record and, only when the user saves, writes the edited
 * values back into that same record object. ShowAsync builds every control in code, binds the text
 * boxes two-way to a view model, and stacks the controls into rounded cards inside a scrolling
 * dialog. When the dialog opens, it fetches drone type, brand, frame, battery and scene presets
 * and fills the combos and checkbox lists, restoring the record's earlier choices. Local lists and
 * sets captured by both the Opened handler and the save code carry those presets and the user's
 * picks from load to save. On save, text is parsed into nullable numbers, combo picks are mapped
 * to ids or typed text, and battery and scene picks are stored as JSON arrays.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// 修改飞机信息编辑弹窗：圆角卡片设计 + 深色主题。
/// 可编辑输入框带剪切/复制/全选右键菜单，只读输入框带复制/全选右键菜单。
/// </summary>
public static class EditAircraftDialog
{
    /// <summary>
    /// Sentinel ids for the entries prepended to each preset list; at save time a selection
    /// carrying one of these ids is stored as null rather than as the sentinel.
    /// </summary>
    private const string CustomBuildId = "__custom__";
    private const string CustomBrandId = "__custom_brand__";
    private const string CustomFrameId = "__custom_frame__";

    private static readonly SolidColorBrush CardBg = new(Color.Parse("#161b22"));
    private static readonly SolidColorBrush LabelFg = new(Color.Parse("#8b949e"));
    private static readonly SolidColorBrush HintFg = new(Color.Parse("#484f58"));
    private static readonly SolidColorBrush ReadOnlyBg = new(Color.Parse("#0d1117"));
    private static readonly SolidColorBrush ReadOnlyBorder = new(Color.Parse("#21262d"));
    private static readonly SolidColorBrush ReadOnlyText = new(Color.Parse("#8b949e"));
    private static readonly SolidColorBrush ErrorBg = new(Color.Parse("#3d1f1f"));
    private static readonly SolidColorBrush ErrorFg = new(Color.Parse("#f85149"));
    private static readonly SolidColorBrush AccentCyan = new(Color.Parse("#00d4ff"));

    /// <summary>在指定窗口上弹出飞机编辑弹窗（Content 内嵌显式卡片 UI）。</summary>
    public static async Task<bool> ShowAsync(AircraftRecord aircraft, Window owner)
    {
        // The view model holds the editable text; numbers are shown as strings so an empty box can
        // stand for "not set". A missing firmware type and version together give "-- --".
        var vm = new EditAircraftViewModel
        {
            AircraftName = aircraft.DisplayName,
            HardwareId = aircraft.HardwareId,
            FirmwareInfo = (aircraft.FirmwareType ?? "--") + " " + (aircraft.FirmwareVersion ?? "--"),
            BoardInfo = aircraft.BoardName ?? "--",
            WeightText = aircraft.Weight?.ToString() ?? "",
            BladesText = aircraft.Blades?.ToString() ?? "",
            MotorKVText = aircraft.MotorKV?.ToString() ?? "",
            StatorSizeText = aircraft.StatorSize?.ToString() ?? "",
            ScoreText = aircraft.Score?.ToString() ?? "",
            Note = aircraft.Notes ?? "",
        };

        // Saved battery ids, a JSON array of strings, used only to pre-check checkboxes once the
        // battery presets arrive; unparsable JSON leaves the list empty, so nothing is
        // pre-checked.
        var pendingBatteryIds = new List<string>();
        if (!string.IsNullOrWhiteSpace(aircraft.BatterySetting))
        {
            try { pendingBatteryIds = JsonSerializer.Deserialize<List<string>>(aircraft.BatterySetting) ?? new(); } catch { }
        }

        // ===== 1. 显式创建输入框并绑定到视图模型 =====
        var nameBox = CreateTextBox("如: 我的花飞机、竞速1号");
        // TextBox.Text binds two-way by default, so typing updates vm.AircraftName, which the
        // confirm validator and the save code read.
        nameBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("AircraftName") { Source = vm });

        var hardwareIdBox = CreateTextBox("", isReadOnly: true);
        hardwareIdBox.Foreground = ReadOnlyText; hardwareIdBox.Background = ReadOnlyBg; hardwareIdBox.BorderBrush = ReadOnlyBorder;
        hardwareIdBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("HardwareIdDisplay") { Source = vm });

        // The combos are not bound to the view model; their selection is set in code after presets
        // load and read back from SelectedItem and Text at save time.
        var droneTypeCombo = new ComboBox
        {
            ItemsSource = vm.DroneTypes,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEditable = false,
            PlaceholderText = "选择机型...",
        };
        // Shows each item's DisplayName, including the prepended custom entry.
        droneTypeCombo[ItemsControl.DisplayMemberBindingProperty] = new Avalonia.Data.Binding("DisplayName");

        // Editable, so the user can type a brand that is not in the list; the typed text is read
        // back through brandCombo.Text when saving.
        var brandCombo = new ComboBox
        {
            ItemsSource = vm.Brands,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEditable = true,
            PlaceholderText = "选择或输入品牌...",
        };
        brandCombo[ItemsControl.DisplayMemberBindingProperty] = new Avalonia.Data.Binding("DisplayName");

        var frameCombo = new ComboBox
        {
            ItemsSource = vm.FrameNames,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEditable = true,
            PlaceholderText = "选择或输入机架型号...",
        };
        frameCombo[ItemsControl.DisplayMemberBindingProperty] = new Avalonia.Data.Binding("DisplayName");

        var firmwareBox = CreateTextBox("", isReadOnly: true);
        firmwareBox.Foreground = ReadOnlyText; firmwareBox.Background = ReadOnlyBg; firmwareBox.BorderBrush = ReadOnlyBorder;
        firmwareBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("FirmwareInfo") { Source = vm });

        var boardBox = CreateTextBox("", isReadOnly: true);
        boardBox.Foreground = ReadOnlyText; boardBox.Background = ReadOnlyBg; boardBox.BorderBrush = ReadOnlyBorder;
        boardBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("BoardInfo") { Source = vm });

        var weightBox = CreateTextBox("如: 250");
        weightBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("WeightText") { Source = vm });

        var bladesBox = CreateTextBox("如 2/3/4");
        bladesBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("BladesText") { Source = vm });

        var motorKVBox = CreateTextBox("如 19600");
        motorKVBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("MotorKVText") { Source = vm });

        var statorSizeBox = CreateTextBox("如 0802");
        statorSizeBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("StatorSizeText") { Source = vm });

        var scoreBox = CreateTextBox("1-10，不填则不评分");
        scoreBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("ScoreText") { Source = vm });

        var scenePanel = new WrapPanel { Orientation = Orientation.Horizontal };
        // These collections are captured by the Opened handler and the save code; allScenes is
        // reassigned on load, and selectedScenes is filled by the scene checkboxes.
        var allScenes = new List<FlightSceneItem>();
        var selectedScenes = new HashSet<FlightSceneItem>();

        var noteBox = CreateTextBox("选填", acceptsReturn: true);
        noteBox.Height = 60;
        noteBox.Bind(TextBox.TextProperty, new Avalonia.Data.Binding("Note") { Source = vm });

        var errorBorder = new Border
        {
            Background = ErrorBg,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12),
            IsVisible = false,
            Child = new TextBlock { FontSize = 12, Foreground = ErrorFg },
        };
        // errorBorder stays hidden until the validator sets HasError, and its TextBlock shows
        // ErrorMessage.
        errorBorder.Bind(Visual.IsVisibleProperty, new Avalonia.Data.Binding("HasError") { Source = vm });
        ((TextBlock)errorBorder.Child!).Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("ErrorMessage") { Source = vm });

        // 电池区域：先定义选中区域、全量区域，编辑弹窗创建好后再填充
        var batteryPanel = new StackPanel { Spacing = 6 };
        var selectedBatteryPanel = new WrapPanel { Orientation = Orientation.Horizontal, IsVisible = false };
        // allBatteries is reassigned inside the Opened handler; because the lambda shares the
        // variable, the save branch sees the loaded list and can tell whether presets ever
        // arrived. selectedBatteries is kept in sync by the battery checkbox handlers.
        var allBatteries = new List<BatteryItem>();
        var selectedBatteries = new HashSet<BatteryItem>();

        // 组装布局
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Padding = new Thickness(0),
        };

        var contentPanel = new StackPanel { Spacing = 16 };

        // ===== 卡片: 基本信息 =====
        var row1Grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,16,*"),
            ColumnSpacing = 8,
        };
        // The grid defines "*,16,*", so fields go in columns 0 and 2 and column 1 is a fixed
        // 16-pixel gap.
        row1Grid.Children.Add(CreateFieldGroup("飞机名称", nameBox, 0));
        var scoreGroup = CreateFieldGroup("评分(1-10)", scoreBox, 2);
        row1Grid.Children.Add(scoreGroup);
        contentPanel.Children.Add(CreateCard(CreateLabel("基本信息"), row1Grid));

        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("硬件ID", "(只读，飞控唯一标识)"),
            hardwareIdBox
        ));

        var row2Grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,*"),
            ColumnSpacing = 12,
        };
        // firmwareBox keeps the default column 0, and boardBox is moved to column 1.
        row2Grid.Children.Add(firmwareBox);
        Grid.SetColumn(boardBox, 1);
        row2Grid.Children.Add(boardBox);
        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("固件信息", "(从飞控自动读取)"),
            row2Grid
        ));

        // ===== 卡片: 机型品牌 =====
        var row3Grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,16,*"),
            ColumnSpacing = 8,
        };
        row3Grid.Children.Add(CreateFieldGroup("机型", droneTypeCombo, 0));
        row3Grid.Children.Add(CreateFieldGroup("品牌", brandCombo, 2));
        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("机型 & 品牌", "(从服务端预设选择)"),
            row3Grid
        ));

        // 机架型号（机型下直排）
        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("机架型号", "(从预设选择或手动输入)"),
            frameCombo
        ));

        // ===== 卡片: 动力系统 =====
        var row4Grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,12,*,12,*"),
            ColumnSpacing = 8,
        };
        // Three fields in "*,12,*,12,*" use columns 0, 2 and 4, with 12-pixel spacers between
        // them.
        row4Grid.Children.Add(CreateFieldGroup("桨叶数量", bladesBox, 0));
        row4Grid.Children.Add(CreateFieldGroup("电机KV", motorKVBox, 2));
        row4Grid.Children.Add(CreateFieldGroup("电机尺寸", statorSizeBox, 4));
        // Uses the string overload; a null hint gives a plain label header.
        contentPanel.Children.Add(CreateCard("⚡ 动力系统", null, row4Grid));

        // 飞行重量
        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("飞行重量", "(克)"),
            weightBox
        ));

        // 使用场景
        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("使用场景", "(可多选，从服务端预设选择)"),
            scenePanel
        ));

        // ===== 卡片: 常用电池（按电芯数分组的勾选列表 + 已选标签）=====
        var batteryCardContent = new StackPanel { Spacing = 8 };
        // The checkbox list scrolls within 200 pixels, while the selected chips below it stay
        // visible.
        batteryCardContent.Children.Add(new ScrollViewer { MaxHeight = 200, Content = batteryPanel });
        batteryCardContent.Children.Add(selectedBatteryPanel);
        contentPanel.Children.Add(CreateCard(
            CreateLabelRow("🔋 常用电池", "(勾选飞机常用的电池规格)"),
            batteryCardContent
        ));

        // ===== 卡片: 备注 =====
        contentPanel.Children.Add(CreateCard("备注", null, noteBox));
        // The error panel is placed last, after every card.
        contentPanel.Children.Add(errorBorder);

        scrollViewer.Content = contentPanel;

        // ===== 2. 构建对话框 =====
        var builder = StandardDetailDialog
            .Create("修改飞机信息", owner, "✈️", 580, 780)
            .WithConfirmText("保存")
            // The name is checked before the dialog closes, so an empty name shows the error panel
            // in the open dialog and the other edits stay.
            .WithConfirmValidator(() =>
            {
                if (!string.IsNullOrWhiteSpace(vm.AircraftName)) return true;
                vm.ErrorMessage = "请输入飞机名称";
                vm.HasError = true;
                return false;
            })
            .WithContent(scrollViewer);

        // 右键菜单：可编辑输入框用标准菜单，只读框只提供复制和全选
        builder.Opened += async (_, _) =>
        {
            // Attaches menus only to the boxes listed here; each menu acts on whichever text box
            // last received focus, not necessarily the box it is attached to.
            AttachContextMenus(owner, [nameBox, hardwareIdBox, weightBox, scoreBox, noteBox, firmwareBox, boardBox]);

            // 从服务端拉取机型/品牌/机架/电池/场景预设列表，填入对应控件
            try
            {
                // A client is created on each open. The five requests are started together so they
                // run concurrently before being awaited.
                var c = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                var dtTask = c.GetDroneTypesCachedAsync();
                var brTask = c.GetBrandsCachedAsync();
                var fnTask = c.GetFrameNamesCachedAsync();
                var btTask = c.GetBatteriesCachedAsync();
                var scTask = c.GetScenesCachedAsync();
                // A request that throws is skipped; lists from the requests that succeeded are
                // still used, and scenes fall back to the cache.
                try { await Task.WhenAll(dtTask, brTask, fnTask, btTask, scTask); } catch { }

                // IsCompletedSuccessfully is checked first because the WhenAll exception was
                // swallowed, and reading Result from a faulted task would throw again.
                if (dtTask.IsCompletedSuccessfully && dtTask.Result?.Data is { } dtypes)
                {
                    var types = new List<DroneTypeItem>();
                    // The custom entry always comes first. A record with no drone type selects it,
                    // and saving it stores a null DroneTypeId.
                    types.Add(new DroneTypeItem { DroneTypeId = CustomBuildId, DisplayName = "🔧 自组飞机" });
                    types.AddRange(dtypes);
                    vm.DroneTypes = new ObservableCollection<DroneTypeItem>(types);
                    droneTypeCombo.ItemsSource = vm.DroneTypes;

                    // 回填原机型，未设置时选中"自组飞机"
                    if (!string.IsNullOrWhiteSpace(aircraft.DroneTypeId))
                        vm.SelectedDroneType = vm.DroneTypes.FirstOrDefault(d => d.DroneTypeId == aircraft.DroneTypeId);
                    else
                        vm.SelectedDroneType = vm.DroneTypes.FirstOrDefault(d => d.DroneTypeId == CustomBuildId);
                    // The combo's selection is set directly because the combo is not bound to
                    // vm.SelectedDroneType.
                    droneTypeCombo.SelectedItem = vm.SelectedDroneType;
                }

                if (brTask.IsCompletedSuccessfully && brTask.Result?.Data is { } brands)
                {
                    var brand = new List<BrandItem>();
                    brand.Add(new BrandItem { BrandId = CustomBrandId, DisplayName = "🔧 自组" });
                    brand.AddRange(brands);
                    vm.Brands = new ObservableCollection<BrandItem>(brand);
                    brandCombo.ItemsSource = vm.Brands;

                    // 按 BrandId 或 Slug 回填原品牌
                    if (!string.IsNullOrWhiteSpace(aircraft.BrandId))
                        vm.SelectedBrand = vm.Brands.FirstOrDefault(p => p.BrandId == aircraft.BrandId || p.Slug == aircraft.BrandId);
                    else
                        vm.SelectedBrand = vm.Brands.FirstOrDefault(t => t.BrandId == CustomBrandId);
                    brandCombo.SelectedItem = vm.SelectedBrand;
                }

                if (fnTask.IsCompletedSuccessfully && fnTask.Result?.Data is { } fnames)
                {
                    var fnameAll = new List<FrameNameItem>();
                    fnameAll.Add(new FrameNameItem { FrameNameId = CustomFrameId, DisplayName = "🔧 自定义" });
                    fnameAll.AddRange(fnames);
                    vm.FrameNames = new ObservableCollection<FrameNameItem>(fnameAll);
                    frameCombo.ItemsSource = vm.FrameNames;

                    // 按 Slug 或 FrameNameId 匹配，匹配不上时显示原文本
                    if (!string.IsNullOrWhiteSpace(aircraft.FrameNameSlug))
                    {
                        // The stored value may be a slug, an id, or free text typed earlier; free
                        // text matches nothing and is shown as the combo's text.
                        vm.SelectedFrameName = vm.FrameNames.FirstOrDefault(f =>
                            f.Slug == aircraft.FrameNameSlug || f.FrameNameId == aircraft.FrameNameSlug);
                        if (vm.SelectedFrameName != null)
                            frameCombo.SelectedItem = vm.SelectedFrameName;
                        else
                            frameCombo.Text = aircraft.FrameNameSlug;
                    }
                    else
                    {
                        // 兜底：选中"🔧 自定义"让用户看到有一个选项
                        vm.SelectedFrameName = vm.FrameNames.FirstOrDefault(f => f.FrameNameId == CustomFrameId);
                        // Selecting the custom entry is what lets typed frame text be saved, since
                        // the save branch stores fnameText for that entry.
                        frameCombo.SelectedItem = vm.SelectedFrameName;
                    }
                }

                // 电池列表 + 回填已选中的电池
                if (btTask.IsCompletedSuccessfully && btTask.Result?.Data is { } batts)
                {
                    // An empty list leaves allBatteries empty and BuildBatteryUi returns at once,
                    // so the save code keeps the stored BatterySetting.
                    allBatteries = batts;
                    BuildBatteryUi(batteryPanel, selectedBatteryPanel, allBatteries, pendingBatteryIds, selectedBatteries);
                }

                // 使用场景 + 回填已选
                // 场景数据：优先使用服务端数据，为空时读取离线缓存
                if (scTask.IsCompletedSuccessfully && scTask.Result?.Data is { Count: > 0 } scenes)
                {
                    allScenes = scenes;
                }
                else
                {
                    // A null from the cache gives an empty list, so the panel is cleared and no
                    // scene checkboxes are shown.
                    allScenes = GardeTro.Comm.Client.DictionaryCacheService.GetCached<FlightSceneItem>("scenes", int.MaxValue) ?? [];
                }
                // Scenes are built after the battery step whatever the outcome of the other
                // requests, so the scene panel is filled on every path through the try block.
                BuildSceneCheckboxes(scenePanel, allScenes, aircraft.FlightScenes, selectedScenes);
            }
            catch
            {
                // 远程拉取失败时，使用离线缓存的场景数据
                allScenes = GardeTro.Comm.Client.DictionaryCacheService.GetCached<FlightSceneItem>("scenes", int.MaxValue) ?? [];
                // Reached when anything in the try block throws, including building a client or
                // filling a combo; scenes are rebuilt from the cache only.
                BuildSceneCheckboxes(scenePanel, allScenes, aircraft.FlightScenes, selectedScenes);
            }
        };

        // Everything below runs only after a confirmed close, so cancelling leaves the record
        // exactly as it was passed in.
        var confirmed = await builder.ShowAsync();
        if (confirmed)
        {
            // Save has already refused an empty name; should one still get here, the record is
            // left untouched and false is returned.
            if (string.IsNullOrWhiteSpace(vm.AircraftName))
            {
                vm.ErrorMessage = "请输入飞机名称";
                vm.HasError = true;
                return false;
            }

            // Values are trimmed before storing; an empty note becomes null rather than an empty
            // string.
            aircraft.DisplayName = vm.AircraftName.Trim();
            aircraft.Notes = string.IsNullOrWhiteSpace(vm.Note) ? null : vm.Note.Trim();
            // Each number is stored only if it parses as an int after trimming, otherwise null: "
            // 250 " gives 250, while "250g" or "" gives null.
            aircraft.Weight = int.TryParse(vm.WeightText?.Trim(), out var w) ? w : null;
            aircraft.Blades = int.TryParse(vm.BladesText?.Trim(), out var b) ? b : null;
            aircraft.MotorKV = int.TryParse(vm.MotorKVText?.Trim(), out var k) ? k : null;
            aircraft.StatorSize = int.TryParse(vm.StatorSizeText?.Trim(), out var s) ? s : null;
            // Score must also fall within 1..10: "7" gives 7, while "11" and "0" give null.
            aircraft.Score = int.TryParse(vm.ScoreText?.Trim(), out var sc) && sc is >= 1 and <= 10 ? sc : null;
            // Stored as a JSON array of BatteryId strings, the same shape read into
            // pendingBatteryIds on open. An empty selection saves null; when the battery list
            // never loaded, the stored value is kept.
            if (allBatteries.Count > 0)
                aircraft.BatterySetting = selectedBatteries.Count > 0
                    ? System.Text.Json.JsonSerializer.Serialize(selectedBatteries.Select(b => b.BatteryId).ToList())
                    : null;

            // The selection is read from the combo. The guard keeps the stored id when the drone
            // type list is empty, and the custom entry or no selection both save null.
            var selectedType = droneTypeCombo.SelectedItem as DroneTypeItem;
            if (vm.DroneTypes.Count > 0)
                aircraft.DroneTypeId = selectedType?.DroneTypeId == CustomBuildId ? null : selectedType?.DroneTypeId;

            var selectedBrand = brandCombo.SelectedItem as BrandItem;
            // The custom brand is saved as null and a preset stores its BrandId. Free text typed
            // into the editable combo is stored as-is when no item is selected. Loading matches
            // either BrandId or Slug, so a stored slug is selected again on the next open. When the
            // brand list never loaded and nothing was typed, the stored value is kept.
            if (vm.Brands.Count > 0 || !string.IsNullOrWhiteSpace(brandCombo.Text))
                aircraft.BrandId = selectedBrand?.BrandId == CustomBrandId ? null
                    : selectedBrand?.BrandId ?? (string.IsNullOrWhiteSpace(brandCombo.Text?.Trim()) ? null : brandCombo.Text.Trim());

            // Example: the custom entry is selected and "5寸竞速" is typed, so "5寸竞速" is stored; a
            // preset with Slug "x5" is selected, so "x5" is stored.
            var selectedFname = frameCombo.SelectedItem as FrameNameItem;
            var fnameText = frameCombo.Text?.Trim();
            // With the custom entry selected, the typed text is stored unless it is empty or still
            // equals the custom entry's own label. Otherwise the preset's Slug is stored, falling
            // back to the typed text when nothing is selected or the Slug is null. When the frame
            // list never loaded and nothing was typed, the stored value is kept.
            if (vm.FrameNames.Count > 0 || !string.IsNullOrWhiteSpace(fnameText))
                aircraft.FrameNameSlug = selectedFname?.FrameNameId == CustomFrameId
                    ? (string.IsNullOrWhiteSpace(fnameText) || fnameText == "🔧 自定义" ? null : fnameText)
                    : (selectedFname?.Slug ?? (string.IsNullOrWhiteSpace(fnameText) ? null : fnameText));

            // Replaces FlightScenes with the current checkbox picks; an empty set stores null.
            CollectFlightScenes(selectedScenes, aircraft);

            // The timestamp is recorded in UTC and is updated only when the dialog is confirmed.
            aircraft.UpdatedAt = DateTime.UtcNow;
        }
        return confirmed;
    }

    // ===== 显式 UI 构建辅助方法 =====

    /// <summary>代码里手动创建输入框并配色。</summary>
    private static TextBox CreateTextBox(string? placeholder, bool isReadOnly = false, bool acceptsReturn = false)
    {
        // A new brush set is created per box; read-only boxes have these colours overridden by the
        // caller afterwards.
        var box = new TextBox
        {
            PlaceholderText = placeholder,
            IsReadOnly = isReadOnly,
            AcceptsReturn = acceptsReturn,
            TextWrapping = acceptsReturn ? TextWrapping.Wrap : TextWrapping.NoWrap,
            Background = new SolidColorBrush(Color.Parse("#21262d")),
            Foreground = new SolidColorBrush(Color.Parse("#e6edf3")),
            BorderBrush = new SolidColorBrush(Color.Parse("#30363d")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 8),
        };
        return box;
    }

    private static TextBlock CreateLabel(string text) => new()
    {
        Text = text,
        FontSize = 13,
        Foreground = LabelFg,
    };

    /// <summary>
    /// The hint TextBlock is added only when hintText is non-empty, so an empty hint gives just the
    /// main label.
    /// </summary>
    private static StackPanel CreateLabelRow(string mainText, string hintText)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(CreateLabel(mainText));
        if (!string.IsNullOrEmpty(hintText))
        {
            row.Children.Add(new TextBlock
            {
                Text = hintText, FontSize = 11, Foreground = HintFg,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        return row;
    }

    /// <summary>
    /// The column is set on the wrapping StackPanel, not on the box, because the group is what
    /// becomes the grid's child.
    /// </summary>
    private static StackPanel CreateFieldGroup(string labelText, Control box, int gridColumn)
    {
        var group = new StackPanel { Spacing = 4 };
        group.Children.Add(new TextBlock { Text = labelText, FontSize = 12, Foreground = LabelFg });
        group.Children.Add(box);
        Grid.SetColumn(group, gridColumn);
        return group;
    }

    /// <summary>
    /// The header is a TextBlock, a StackPanel, or a string turned into a label; any other type
    /// adds no header, and a null content gives a header-only card.
    /// </summary>
    private static Border CreateCard(object labelContent, Control? content)
    {
        var card = new StackPanel { Spacing = 8 };

        // 标题支持三种方式:
        // - TextBlock: 直接作为标题
        // - StackPanel: 直接作为标题行(标签 + 提示)
        // - string: 生成默认标签
        if (labelContent is TextBlock tb)
        {
            card.Children.Add(tb);
        }
        else if (labelContent is StackPanel sp)
        {
            card.Children.Add(sp);
        }
        else if (labelContent is string st)
        {
            card.Children.Add(CreateLabel(st));
        }

        if (content != null) card.Children.Add(content);

        return new Border
        {
            Background = CardBg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            Child = card,
        };
    }

    private static Border CreateCard(string labelText, string? hintText, Control? content)
    {
        // An empty or null hint gives a single label, otherwise a label row with the hint beside
        // it.
        Control header = string.IsNullOrEmpty(hintText) ? CreateLabel(labelText) : CreateLabelRow(labelText, hintText);
        return CreateCard(header, content);
    }

    /// <summary>构建使用场景多选 CheckBox 面板。</summary>
    private static void BuildSceneCheckboxes(WrapPanel panel, List<FlightSceneItem> allScenes, string? savedScenesJson, HashSet<FlightSceneItem> selectedScenes)
    {
        // The panel is cleared first so calling this again does not duplicate the checkboxes.
        panel.Children.Clear();

        // 从飞机记录的 JSON 解析已选中的场景编号
        var savedCodes = new HashSet<byte>();
        if (!string.IsNullOrWhiteSpace(savedScenesJson))
        {
            try
            {
                // FlightScenes holds a JSON array of numeric scene codes; for example "[1,3]"
                // pre-checks the scenes whose CodeID is 1 or 3. Malformed JSON pre-checks nothing.
                var list = JsonSerializer.Deserialize<List<byte>>(savedScenesJson);
                if (list != null)
                    foreach (var c in list) savedCodes.Add(c);
            }
            catch { }
        }

        // Checkboxes are laid out by SortOrder, not in the order the server or cache returned
        // them.
        foreach (var scene in allScenes.OrderBy(s => s.SortOrder))
        {
            var isChecked = savedCodes.Contains(scene.CodeID);
            var cb = new CheckBox
            {
                Content = scene.DisplayName,
                Tag = scene,
                Margin = new Thickness(0, 2, 10, 2),
                IsChecked = isChecked,
            };

            // Pre-checked scenes are added here because setting IsChecked in the initializer
            // happens before the change handler is attached.
            if (isChecked) selectedScenes.Add(scene);

            // The Tag carries the scene item so the handler adds or removes the same object held
            // in selectedScenes.
            cb.IsCheckedChanged += (_, _) =>
            {
                if (cb.IsChecked == true && cb.Tag is FlightSceneItem s)
                    selectedScenes.Add(s);
                else if (cb.Tag is FlightSceneItem t)
                    selectedScenes.Remove(t);
            };
            panel.Children.Add(cb);
        }
    }

    /// <summary>根据已选 CheckBox 填充 FlightScenes JSON 数组（选中的 CodeID）。</summary>
    private static void CollectFlightScenes(HashSet<FlightSceneItem> selectedScenes, AircraftRecord aircraft)
    {
        // Codes are written in the set's enumeration order. The array has the same shape
        // BuildSceneCheckboxes parses, so a save followed by a reopen restores the picks.
        aircraft.FlightScenes = selectedScenes.Count > 0
            ? System.Text.Json.JsonSerializer.Serialize(selectedScenes.Select(s => s.CodeID).ToList())
            : null;
    }

    // ===== 常用电池选择 UI =====

    /// <summary>构建电池勾选区域：按电芯数分组、左对齐。</summary>
    private static void BuildBatteryUi(StackPanel panel, WrapPanel chipPanel, List<BatteryItem> allBatteries, List<string> pendingIds, HashSet<BatteryItem> selected)
    {
        // Returning before Clear leaves any existing content in place when there are no batteries.
        if (allBatteries.Count == 0) return;
        panel.Children.Clear();

        // 按电芯数分组（如 4S, 6S, 8S）
        var grouped = allBatteries
            .GroupBy(b => b.CellCount)
            .OrderBy(g => g.Key.Length)
            .ThenBy(g => g.Key);

        foreach (var group in grouped)
        {
            // 分组标题
            panel.Children.Add(new TextBlock
            {
                Text = group.Key + " 电池",
                FontSize = 12,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = AccentCyan,
                Margin = new Thickness(0, 4, 0, 2),
            });

            foreach (var b in group.OrderBy(x => x.BatteryCapacity))
            {
                // A battery with a null BatteryId is compared as "", so it is checked only if ""
                // is among the saved ids.
                var isChecked = pendingIds.Contains(b.BatteryId ?? "");
                if (isChecked) selected.Add(b);

                var cb = new CheckBox
                {
                    Content = b.DisplayName ?? $"{b.CellCount} {b.BatteryCapacity}mAh {b.DischargeRate}",
                    Tag = b,
                    Margin = new Thickness(8, 1, 0, 1),
                    IsChecked = isChecked,
                };
                // Each toggle updates the shared set and redraws every chip, keeping the chip row
                // equal to the checked boxes.
                cb.IsCheckedChanged += (_, _) =>
                {
                    if (cb.IsChecked == true && cb.Tag is BatteryItem item)
                        selected.Add(item);
                    else if (cb.Tag is BatteryItem item2)
                        selected.Remove(item2);
                    RebuildChips(chipPanel, selected);
                };
                panel.Children.Add(cb);
            }
        }

        // Draws chips for the pre-checked batteries once, since their IsChecked was set before any
        // handler could fire.
        RebuildChips(chipPanel, selected);
    }

    private static void RebuildChips(WrapPanel panel, HashSet<BatteryItem> selected)
    {
        panel.Children.Clear();
        // The chip row is hidden when nothing is selected, so the card shows no empty gap.
        panel.IsVisible = selected.Count > 0;
        foreach (var b in selected)
        {
            var chip = new Border
            {
                Background = new SolidColorBrush(Color.Parse("#00d4ff22")),
                BorderBrush = AccentCyan,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 2),
                Margin = new Thickness(0, 2, 6, 2),
                Child = new TextBlock
                {
                    Text = b.DisplayName ?? $"{b.CellCount} {b.BatteryCapacity}mAh",
                    FontSize = 11,
                    Foreground = AccentCyan,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            panel.Children.Add(chip);
        }
    }

    // ===== 右键菜单: 复用复制粘贴统一菜单工具 =====

    /// <summary>
    /// 统一绑定右键菜单：可编辑 TextBox (剪切/复制/全选) + 只读 TextBox (复制/全选),
    /// 点击菜单项后通过 lastFocused 定位目标输入框执行剪贴板操作。
    /// </summary>
    private static void AttachContextMenus(Window owner, params TextBox[] editBoxes)
    {
        // Shared by every menu item created in this call; the focus handler updates it, and each
        // click acts on it.
        TextBox? lastFocused = null;
        // The handler is registered on the owner window for direct and bubbled focus events,
        // recording any TextBox that gets focus beneath it.
        owner.AddHandler(InputElement.GotFocusEvent,
            (s, args) =>
            {
                if (args.Source is TextBox tb) lastFocused = tb;
            },
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Editable boxes get cut, copy and select-all items; read-only boxes below get copy and
        // select-all only, with no cut.
        foreach (var tb in editBoxes.Where(x => x is { IsReadOnly: false }))
        {
            StandardContextMenu.Create()
                .AddItem("剪切 (Cut)", "✂️", (_, _) => CutText(lastFocused, owner))
                .AddItem("复制 (Copy)", "📋", (_, _) => CopyText(lastFocused, owner))
                .AddSeparator()
                .AddItem("全选 (Select All)", "📄", (_, _) => lastFocused?.SelectAll())
                .AttachTo(tb);
        }

        foreach (var tb in editBoxes.Where(x => x is { IsReadOnly: true }))
        {
            StandardContextMenu.Create()
                .AddItem("复制 (Copy)", "📋", (_, _) => CopyText(lastFocused, owner))
                .AddSeparator()
                .AddItem("全选 (Select All)", "📄", (_, _) => lastFocused?.SelectAll())
                .AttachTo(tb);
        }
    }

    private static async void CutText(TextBox? tb, Window owner)
    {
        // Cut is refused on read-only boxes even if the focused box is one.
        if (tb is null || tb.IsReadOnly) return;
        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        var selected = tb.SelectedText;
        if (!string.IsNullOrEmpty(selected) && clipboard is not null)
        {
            // The text is copied to the clipboard before it is removed, so the selection survives
            // in the clipboard if the removal step is reached.
            await clipboard.SetTextAsync(selected);
            // The selection can run backwards, so the range is normalised: start 7 and end 3 give
            // start 3 and length 4, removing characters 3 to 6.
            var start = Math.Min(tb.SelectionStart, tb.SelectionEnd);
            var length = Math.Abs(tb.SelectionEnd - tb.SelectionStart);
            tb.Text = tb.Text?.Remove(start, length);
            // Collapses the caret to where the removed text began.
            tb.SelectionStart = start;
        }
    }

    private static async void CopyText(TextBox? tb, Window owner)
    {
        if (tb is null) return;
        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        // Nothing is copied when there is no selection or the window has no clipboard.
        if (!string.IsNullOrEmpty(tb?.SelectedText) && clipboard is not null)
            await clipboard.SetTextAsync(tb.SelectedText);
    }
}
