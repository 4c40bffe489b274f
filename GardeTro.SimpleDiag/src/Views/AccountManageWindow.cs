/*
 * Builds a borderless account-management window in code, with four tabs: data statistics, nickname
 * change, password change and device unbinding. On open and on every refresh, the window reads
 * local database counts and aircraft IDs. It then asks the server which of those aircraft are
 * linked and loads per-user server totals. The sync and roaming buttons fetch a JSON roaming
 * payload, merge it into the local database, download the matching config and black-box files, and
 * reload the statistics. The ID lists set by LoadLocalStats are shared by the link check and the
 * sync filter. Import fills the download queues and download empties them. BuildTitleBar must run
 * before BuildStatsTab, because it creates the refresh button that the stats tab lays out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.UI.Dialogs;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// 账号管理窗口 — 数据统计、修改昵称、修改密码、解除绑定
/// </summary>
public partial class AccountManageWindow : Window
{
    /// <summary>
    /// Server client used for every remote call in this window; set once in the constructor.
    /// </summary>
    private readonly ServiceApiClient _api;

    // 数据统计
    private TextBlock _localAircraftCount;
    /// <summary>
    /// Value cells of the statistics tab, created in BuildStatsTab and written only by the load
    /// methods, so no load may run before BuildUi.
    /// </summary>
    private TextBlock _linkedAircraftCount;
    private TextBlock _unlinkedAircraftCount;
    private TextBlock _localMissingAircraftCount;
    private TextBlock _localConfigCount;
    private TextBlock _localBlackboxCount;
    private TextBlock _userAircraftCount;
    private TextBlock _userConfigCount;
    private TextBlock _userBlackboxCount;
    private TextBlock _otherDeviceInfo;
    private TextBlock _allDevicesSummary;
    private TextBlock _statusBar;
    /// <summary>
    /// Created in BuildTitleBar but placed in the stats tab's action row; SetButtonsEnabled
    /// switches it together with the sync and roaming buttons.
    /// </summary>
    private Button _refreshBtn;
    private Button _syncBtn;
    private Button _roamingBtn;

    /// <summary>解绑成功后回调（供 MainWindow 刷新 nav bar）</summary>
    public System.Action OnUnbindCompleted { get; set; }

    // 进度条
    private ProgressBar _roamingProgress;
    private TextBlock _roamingProgressText;

    // 昵称
    private TextBlock _currentNickname;
    private TextBox _newNicknameBox;
    private TextBlock _nicknameError;

    // 密码
    private TextBox _oldPasswordBox;
    private TextBox _newPasswordBox;
    private TextBox _confirmPasswordBox;
    private TextBlock _passwordError;

    // 解绑
    private TextBlock _unbindError;

    // 本地聚合 ID（用于关联查询）
    private List<string> _localAircraftIds = new();
    private List<string> _localHardwareIds = new();

    // 漫游新导入的 ID（用于下载文件）
    private List<(string ConfigId, string AircraftId)> _newConfigIds = new();
    private List<(string BlackBoxId, string AircraftId, string FileFormat)> _newBlackBoxIds = new();

    public AccountManageWindow(ServiceApiClient api)
    {
        _api = api;

        // Must run before anything else, because it creates every control that the Loaded handler
        // and the click handlers write.
        BuildUi();

        // 窗口打开时自动加载数据
        Loaded += async (_, _) =>
        {
            LoadLocalStats();
            await LoadAircraftLinkStatusAsync();
            await LoadServerStatsAsync();
        };
    }

    /// <summary>
    /// 在 Window 打开前注入当前用户昵称（避免 Loaded 时序问题）
    /// </summary>
    public void SetCurrentNickname(string nickname)
    {
        // BuildUi creates this block during construction, so any caller holding the window reaches
        // the assignment.
        if (_currentNickname != null)
        {
            _currentNickname.Text = nickname;
        }
    }

    private void BuildUi()
    {
        // Borderless, fixed 640×580 window; the transparent background lets the rounded outer
        // border built below define the visible shape.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = false;
        Background = Brushes.Transparent; // 透明底让阴影正确渲染
        WindowDecorations = WindowDecorations.None;
        Width = 640;
        Height = 580;
        // Manual sizing keeps the window at the fixed size whichever tab is showing.
        SizeToContent = SizeToContent.Manual;

        // ── 自定义标题栏 ──
        var titleBar = BuildTitleBar();

        // ── Tab 控件 ──
        var tabControl = new TabControl
        {
            Margin = new Thickness(0), Padding = new Thickness(0),
            Background = Brushes.Transparent,
        };

        // Tab header 统一风格
        tabControl.Styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(24, 12)),
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(Color.Parse("#999999"))),
            }
        });

        // Added after the base style so that, for the selected header, its foreground and
        // background replace the base values.
        tabControl.Styles.Add(new Style(x => x.OfType<TabItem>().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(Color.Parse("#00aaff"))),
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#0f0f23"))),
            }
        });

        // Tabs are added in the order their headers appear: statistics, nickname, password,
        // unbind.
        tabControl.Items.Add(BuildStatsTab());
        tabControl.Items.Add(BuildNicknameTab());
        tabControl.Items.Add(BuildPasswordTab());
        tabControl.Items.Add(BuildUnbindTab());

        // ── 状态栏 ──
        _statusBar = new TextBlock
        {
            Text = "加载中...",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#888888")),
        };
        var statusText = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#0f0f23")),
            BorderBrush = new SolidColorBrush(Color.Parse("#22ffffff")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 12),
            Child = _statusBar,
        };

        // ── 主布局 ──
        var mainGrid = new Grid
        {
            RowDefinitions = RowDefinitions.Parse("Auto,*,Auto"),
            Background = new SolidColorBrush(Color.Parse("#0f0f1a")),
        };

        mainGrid.Children.Add(titleBar);
        Grid.SetRow(titleBar, 0);
        mainGrid.Children.Add(tabControl);
        Grid.SetRow(tabControl, 1);
        mainGrid.Children.Add(statusText);
        Grid.SetRow(statusText, 2);

        // 外层包裹成圆角窗口
        var panel = new Panel();
        panel.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.Parse("#0f0f1a")),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = mainGrid,
        });
        // Outline drawn over the content: it has no child, a high ZIndex to stay on top, and no
        // hit testing, so clicks reach the controls underneath.
        panel.Children.Add(new Border
        {
            BorderBrush = new SolidColorBrush(Color.Parse("#4a6a8a")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            IsHitTestVisible = false,
            ZIndex = 9999,
        });
        Content = panel;
    }

    /// <summary>构建自定义标题栏</summary>
    private Border BuildTitleBar()
    {
        // Title bar content: an icon glyph and the window title, placed on the left.
        var iconText = new TextBlock { Text = "💬", FontSize = 20, VerticalAlignment = VerticalAlignment.Center };
        var titleText = new TextBlock
        {
            Text = "账号管理",
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#00aaff")),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var leftPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        leftPanel.Children.Add(iconText);
        leftPanel.Children.Add(titleText);

        // 刷新按钮（放在数据统计页操作栏最右侧）
        var refreshBtn = new Button
        {
            Content = "⟳ 刷新",
            FontSize = 14,
            Height = 30,
            Foreground = new SolidColorBrush(Color.Parse("#00aaff")),
            Background = new SolidColorBrush(Color.Parse("#16213e")),
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 4),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
        };
        _refreshBtn = refreshBtn;
        // Repeats the Loaded sequence, with local stats first so the link check uses freshly read
        // IDs.
        refreshBtn.Click += async (_, _) =>
        {
            LoadLocalStats();
            await LoadAircraftLinkStatusAsync();
            await LoadServerStatsAsync();
        };

        // 关闭按钮
        var closeBtn = new Button();
        closeBtn.Content = new TextBlock { Text = "✕", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Appearance comes from the style classes set here rather than inline properties.
        closeBtn.Classes.Add("window-control-btn");
        closeBtn.Classes.Add("close");
        ToolTip.SetTip(closeBtn, "关闭");
        closeBtn.Click += (_, _) => Close();

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 8, 4),
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
        };
        btnPanel.Children.Add(closeBtn);

        // 三列 Grid：左/中间扩展区域/右
        var grid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*,Auto"),
        };
        grid.Children.Add(leftPanel);
        Grid.SetColumn(leftPanel, 0);
        // A transparent background (unlike a null one) makes the empty middle column hit-testable,
        // so presses there reach the bar's drag handler.
        grid.Children.Add(new Border { Background = Brushes.Transparent });
        Grid.SetColumn(grid.Children[1], 1);
        grid.Children.Add(btnPanel);
        Grid.SetColumn(btnPanel, 2);

        var bar = new Border
        {
            Height = 40,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop { Color = Color.Parse("#1a1a2e"), Offset = 0 },
                    new GradientStop { Color = Color.Parse("#0f0f1a"), Offset = 1 },
                }
            },
            Child = grid,
        };
        // The window has no system decorations, so a left press anywhere on the bar starts a
        // window move; other buttons are ignored.
        bar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        return bar;
    }

    // ==================== 标签页构建 ====================

    private TabItem BuildStatsTab()
    {
        // 单机数据
        _localAircraftCount = MakeStatValue();
        // Colour hints for the sub-counts: linked in green, unlinked in red, locally missing in
        // amber; the others use MakeStatValue's default grey.
        _linkedAircraftCount = MakeStatValue(Color.Parse("#00cc66"));
        _unlinkedAircraftCount = MakeStatValue(Color.Parse("#ff6b6b"));
        _localMissingAircraftCount = MakeStatValue(Color.Parse("#ffaa00"));
        _localConfigCount = MakeStatValue();
        _localBlackboxCount = MakeStatValue();

        // The three sub-rows begin with a wide space, so they read as parts of the local aircraft
        // total above them.
        var localCard = MakeCard("本地数据", new[]
        {
            ("本地飞机总数：", _localAircraftCount),
            ("　已关联：", _linkedAircraftCount),
            ("　未关联：", _unlinkedAircraftCount),
            ("　本地缺失：", _localMissingAircraftCount),
            ("本地配置总数：", _localConfigCount),
            ("本地黑盒子总数：", _localBlackboxCount),
        });

        // 其他终端数据（漫游下载入口）
        _otherDeviceInfo = new TextBlock
        {
            Text = "加载中...",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        // Scaled 0–100 as a percentage; RoamingBtn_Click converts done/total steps into this
        // range.
        _roamingProgress = new ProgressBar
        {
            Height = 6,
            Foreground = new SolidColorBrush(Color.Parse("#00aaff")),
            Background = new SolidColorBrush(Color.Parse("#1a1a2e")),
            BorderThickness = new Thickness(0),
            IsIndeterminate = false,
            Minimum = 0, Maximum = 100, Value = 0,
            IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _roamingProgressText = new TextBlock
        {
            Text = "", FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")),
            IsVisible = false,
            Margin = new Thickness(0, 4, 0, 0),
        };

        // 服务端数据 — 用户数据总计，下方为其他终端信息
        _userAircraftCount = MakeStatValue();
        _userConfigCount = MakeStatValue();
        _userBlackboxCount = MakeStatValue();

        var otherCardInfo = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1a1a2e")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
            Child = _otherDeviceInfo,
        };

        // 服务端数据整合为一个大卡片
        var serverCard = MakeCard("服务端数据", Array.Empty<(string, TextBlock)>());
        var serverStack = (StackPanel)((Border)serverCard).Child;

        // 使用 Grid 两列布局（标签固定宽度 + 值左对齐）
        var serverGrid = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"),
            RowDefinitions = RowDefinitions.Parse("Auto,Auto,Auto"),
            ColumnSpacing = 20,
            RowSpacing = 6,
            Margin = new Thickness(0, 4, 0, 0),
        };

        AddStatRow(serverGrid, 0, "飞机总数：", _userAircraftCount);
        AddStatRow(serverGrid, 1, "配置总数：", _userConfigCount);
        AddStatRow(serverGrid, 2, "黑盒子总数：", _userBlackboxCount);

        serverStack.Children.Add(serverGrid);
        serverStack.Children.Add(otherCardInfo);

        // 同步本机 — 上传未关联飞机并下载本机数据
        _syncBtn = new Button
        {
            Content = "同步本机",
            FontSize = 14,
            Height = 30,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = false,
        };
        // Styles on the button's own collection apply to the button itself: a base colour plus a
        // darker shade while the pointer is over it.
        _syncBtn.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#00aaff"))),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        _syncBtn.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#0099ee"))),
            }
        });
        _syncBtn.Click += SyncLocalBtn_Click;

        // 下载漫游 — 从服务端漫游下载
        _roamingBtn = new Button
        {
            Content = "下载漫游",
            FontSize = 14,
            Height = 30,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = false,
        };
        _roamingBtn.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#00aaff"))),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        _roamingBtn.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#0099ee"))),
            }
        });
        _roamingBtn.Click += RoamingBtn_Click;

        // 服务端数据聚合行
        _allDevicesSummary = new TextBlock
        {
            Text = "用户有飞机:0 | 配置:0 | 黑盒子:0",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#888888")),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        // 按钮排列：摘要 | 下载漫游 | 同步本机 | 刷新按钮
        var roamingBar = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,Auto,Auto,Auto"),
            ColumnSpacing = 12,
        };
        roamingBar.Children.Add(_allDevicesSummary);
        Grid.SetColumn(_allDevicesSummary, 0);
        roamingBar.Children.Add(_roamingBtn);
        Grid.SetColumn(_roamingBtn, 1);
        roamingBar.Children.Add(_syncBtn);
        Grid.SetColumn(_syncBtn, 2);
        roamingBar.Children.Add(_refreshBtn);
        Grid.SetColumn(_refreshBtn, 3);

        // Sits between the action row and the cards; its hidden children take no space while no
        // roaming download is running.
        var progressBox = new StackPanel { Spacing = 2 };
        progressBox.Children.Add(_roamingProgress);
        progressBox.Children.Add(_roamingProgressText);

        // 两列布局：本地(左) | 服务端(右)
        var twoCol = new Grid
        {
            ColumnDefinitions = ColumnDefinitions.Parse("*,*"),
            ColumnSpacing = 16,
        };
        twoCol.Children.Add(localCard);
        Grid.SetColumn(localCard, 0);
        twoCol.Children.Add(serverCard);
        Grid.SetColumn(serverCard, 1);

        // Horizontal scrolling is disabled so the two card columns share the window width; a
        // vertical bar appears only if the content is taller.
        var scrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Margin = new Thickness(24, 16, 24, 16),
                Spacing = 16,
                Children = { roamingBar, progressBox, twoCol },
            },
        };

        return new TabItem { Header = "数据统计", Content = scrollViewer };
    }

    private TabItem BuildNicknameTab()
    {
        // Shows "-" until SetCurrentNickname or a successful save sets it.
        _currentNickname = new TextBlock
        {
            Text = "-",
            FontSize = 14,
            Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")),
        };

        // MaxLength stops typing beyond 30 characters; SaveNickname_Click checks the trimmed
        // length again.
        _newNicknameBox = new TextBox
        {
            Watermark = "输入新昵称",
            FontSize = 14,
            Padding = new Thickness(12, 10),
            Background = new SolidColorBrush(Color.Parse("#0f0f23")),
            Foreground = new SolidColorBrush(Color.Parse("#e0e0e0")),
            BorderBrush = new SolidColorBrush(Color.Parse("#3a3a5a")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            MaxLength = 30,
        };

        // Also used for the success message, which switches its foreground to green.
        _nicknameError = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#ff6b6b")),
            IsVisible = false,
        };

        var saveBtn = MakePrimaryButton("保存昵称", SaveNickname_Click);

        var panel = new StackPanel
        {
            Margin = new Thickness(40, 32, 40, 24),
            Spacing = 20,
            Children =
            {
                MakeLabeledField("当前昵称", WrapInBorder(_currentNickname, "#33ffffff")),
                MakeLabeledField("新昵称", _newNicknameBox),
                _nicknameError,
                saveBtn,
            }
        };

        return new TabItem { Header = "修改昵称", Content = panel };
    }

    private TabItem BuildPasswordTab()
    {
        _oldPasswordBox = MakePasswordBox("输入原密码");
        // The 6-character minimum named in this hint is enforced in ChangePassword_Click.
        _newPasswordBox = MakePasswordBox("输入新密码（至少6位）");
        _confirmPasswordBox = MakePasswordBox("再次输入新密码");

        _passwordError = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#ff6b6b")),
            IsVisible = false,
        };

        var saveBtn = MakePrimaryButton("修改密码", ChangePassword_Click);

        var panel = new StackPanel
        {
            Margin = new Thickness(40, 32, 40, 24),
            Spacing = 16,
            Children =
            {
                MakeLabeledField("原密码", _oldPasswordBox),
                MakeLabeledField("新密码", _newPasswordBox),
                MakeLabeledField("确认新密码", _confirmPasswordBox),
                _passwordError,
                saveBtn,
            }
        };

        return new TabItem { Header = "修改密码", Content = panel };
    }

    private TabItem BuildUnbindTab()
    {
        // 说明卡片
        var desc = new TextBlock
        {
            Text = "一个终端一次只能绑定一个用户，如果需要绑定其它用户，必须解除当前用户的绑定。\n\n" +
                   "• 解除绑定会注销当前登录，恢复到匿名状态；\n" +
                   "• 解除绑定并不会删除当前用户的数据；\n" +
                   "• 你的用户数据对其它用户不可见；\n" +
                   "• 再次绑定回本机，你可以继续使用当前用户数据。",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#cccccc")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            LineHeight = 22,
        };

        var descBorder = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#16213e")),
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 14, 16, 14),
            Child = desc,
        };

        _unbindError = new TextBlock
        {
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#ff6b6b")),
            IsVisible = false,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };

        // Starts from the primary button and adds red styles after the ones MakePrimaryButton
        // added, so these later styles decide the colour.
        var unbindBtn = MakePrimaryButton("解除当前终端的用户绑定", UnbindDevice_Click);
        // 解绑按钮使用红色
        unbindBtn.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#d9534f"))),
            }
        });
        unbindBtn.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#c9302c"))),
            }
        });

        var panel = new StackPanel
        {
            Margin = new Thickness(40, 32, 40, 24),
            Spacing = 18,
            Children = { descBorder, _unbindError, unbindBtn },
        };

        return new TabItem { Header = "解除绑定", Content = panel };
    }

    // ==================== 数据加载 ====================

    /// <summary>加载本地数据聚合（仅本机飞机、本机配置、本机黑盒子）</summary>
    private void LoadLocalStats()
    {
        try
        {
            // A null context ends the load: the cells keep "-", and the ID lists keep their
            // previous contents, which are empty on the first run.
            using var db = CreateClientDb();
            if (db == null)
            {
                return;
            }

            // Every local aircraft ID; the sync step later uses this list to decide what counts as
            // "this machine's" aircraft.
            _localAircraftIds = db.Aircrafts.Select(a => a.AircraftId).ToList();
            // Null or empty hardware IDs are dropped, and Cast only narrows the static type. The
            // missing-aircraft count compares server hardware IDs against this list.
            _localHardwareIds = db.Aircrafts
                .Select(a => a.HardwareId)
                .Where(h => !string.IsNullOrEmpty(h))
                .Cast<string>()
                .ToList();
            // These totals cover every config and black-box row in the local database, whatever
            // aircraft they belong to.
            var localConfigCount = db.BfConfigs.Count();
            var localBlackboxCount = db.BlackBoxes.Count();

            _localAircraftCount.Text = _localAircraftIds.Count.ToString();
            _localConfigCount.Text = localConfigCount.ToString();
            _localBlackboxCount.Text = localBlackboxCount.ToString();
        }
        catch (Exception ex)
        {
            // Failures are only logged; the cells keep whatever they showed and no dialog appears.
            FileLogger.Log($"AccountManage loadLocal: {ex.Message}");
        }
    }

    /// <summary>检查本地飞机关联状态，并计算本地缺失飞机</summary>
    private async Task LoadAircraftLinkStatusAsync()
    {
        // With no local aircraft, the linked and unlinked cells are preset to 0. The method does
        // not return here, so the server check below still runs with the empty list and can
        // overwrite them.
        if (_localAircraftIds.Count == 0)
        {
            _linkedAircraftCount.Text = "0";
            _unlinkedAircraftCount.Text = "0";
            _localMissingAircraftCount.Text = "计算中...";
        }

        try
        {
            _statusBar.Text = "正在检查飞机关联状态...";

            // Sends the full local ID list; the response carries Total and Linked as counts.
            var linkResult = await _api.CheckAircraftsAsync(_localAircraftIds);
            if (linkResult?.Success == true && linkResult.Data != null)
            {
                _linkedAircraftCount.Text = linkResult.Data.Linked.ToString();
                // Derived from the server's Total, not the local count: Total 5 and Linked 3 show
                // 2 unlinked.
                var unlinked = linkResult.Data.Total - linkResult.Data.Linked;
                _unlinkedAircraftCount.Text = unlinked.ToString();

                // Both response branches re-enable the buttons; this is the first point at which
                // the sync and roaming buttons become usable.
                SetButtonsEnabled(true);
                _statusBar.Text = "关联状态检查完成";
            }
            else
            {
                _linkedAircraftCount.Text = "?";
                _unlinkedAircraftCount.Text = "?";
                SetButtonsEnabled(true);
                _statusBar.Text = linkResult?.Message ?? "检查失败";
                // The dialog is awaited, so the missing-aircraft calculation below waits until the
                // user dismisses it.
                await StandardMessageDialog.ShowErrorAsync(this, linkResult?.Message ?? "服务端无法识别当前请求，请稍后重试或联系管理员。", "检查关联状态失败");
            }

            // ── 同时计算本地缺失飞机 ──
            _localMissingAircraftCount.Text = "计算中...";
            // The own-device roaming fetch lists the server's aircraft for this machine. It also
            // replaces the status text above with the server's counts.
            var roamingData = await FetchRoamingDataAsync(ownDeviceOnly: true);
            if (roamingData != null)
            {
                // Missing aircraft are matched by hardware ID, not by aircraft ID.
                var localHwSet = new HashSet<string>(_localHardwareIds);

                // 调试日志
                FileLogger.Log($"AccountSync: roaming returned {roamingData.Aircrafts.Count} aircrafts, local hardwareIds=[{string.Join(",", _localHardwareIds)}]");
                // Only the first ten server aircraft are logged, to keep the log short.
                foreach (var a in roamingData.Aircrafts.Take(10))
                    FileLogger.Log($"AccountSync:   server aircraft HardwareId={a.HardwareId} AircraftId={a.AircraftId}");
                // Server aircraft with an empty hardware ID never count. Example: local hardware
                // IDs {H1,H2} and server entries H1, H3 and one blank give 1 missing.
                var missingAc = roamingData.Aircrafts.Count(a =>
                    !string.IsNullOrEmpty(a.HardwareId) && !localHwSet.Contains(a.HardwareId));
                _localMissingAircraftCount.Text = missingAc.ToString();
            }
            else
            {
                // A null result means the fetch failed; FetchRoamingDataAsync has already put the
                // reason in the status bar.
                _localMissingAircraftCount.Text = "?";
            }
        }
        catch (Exception ex)
        {
            // Any exception, whether from the API, the fetch or the dialog, marks all three cells
            // as unknown; this path does not change the button state.
            _linkedAircraftCount.Text = "?";
            _unlinkedAircraftCount.Text = "?";
            _localMissingAircraftCount.Text = "?";
            _statusBar.Text = "检查失败：" + ex.Message;
            await StandardMessageDialog.ShowErrorAsync(this, $"网络请求失败：{ex.Message}\n\n请检查网络连接后点击「刷新」重试。", "网络异常");
        }
    }

    /// <summary>加载服务端用户数据总计（飞机/配置/黑盒子/其它终端）</summary>
    private async Task LoadServerStatsAsync()
    {
        try
        {
            _statusBar.Text = "加载服务端数据中...";

            // Loads per-user counts, other-device details and the account-wide totals in a single
            // call.
            var result = await _api.GetUserStatsAsync();
            if (result?.Success == true && result.Data != null)
            {
                var d = result.Data;
                _userAircraftCount.Text = d.AircraftCount.ToString();
                _userConfigCount.Text = d.ConfigCount.ToString();
                _userBlackboxCount.Text = d.BlackboxCount.ToString();

                // 显示其它终端信息
                if (d.OtherDeviceCount > 0)
                {
                    // Names are preferred, and the IDs are used when the names list is empty; each
                    // entry goes on its own line under the count.
                    var names = d.OtherDeviceNames.Count > 0 ? d.OtherDeviceNames : d.OtherDeviceIds;
                    _otherDeviceInfo.Text = $"用户其它终端 {d.OtherDeviceCount} 个：\n{string.Join("\n", names)}";
                }
                else
                {
                    _otherDeviceInfo.Text = $"用户其它终端 0 个";
                }

                // 更新服务端数据总行
                _allDevicesSummary.Text = $"用户有飞机:{d.AllAircraftCount} | 配置:{d.AllConfigCount} | 黑盒子:{d.AllBlackboxCount}";
                _statusBar.Text = "数据加载完成";
            }
            else
            {
                _statusBar.Text = result?.Message ?? "加载失败";
                await StandardMessageDialog.ShowErrorAsync(this, result?.Message ?? "无法加载服务端统计信息。", "加载统计失败");
            }
        }
        catch (Exception ex)
        {
            _statusBar.Text = "加载失败：" + ex.Message;
            await StandardMessageDialog.ShowErrorAsync(this, $"网络请求失败：{ex.Message}", "网络异常");
        }
    }

    // ==================== 按钮事件 ====================

    private void SetButtonsEnabled(bool enabled)
    {
        // One switch for all three buttons, so the refresh, sync and roaming actions cannot be
        // started while another of them is running.
        _syncBtn.IsEnabled = enabled;
        _roamingBtn.IsEnabled = enabled;
        _refreshBtn.IsEnabled = enabled;
    }

    /// <summary>同步本机按钮：上传本机未关联飞机 → 下载服务端数据到本机</summary>
    private async void SyncLocalBtn_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Buttons stay disabled for the whole sync; the finally block re-enables them even
            // after an exception.
            SetButtonsEnabled(false);
            _statusBar.Text = "正在同步本机数据...";

            // ── 第一步：上传本机未关联飞机 ──
            var linkResult = await _api.CheckAircraftsAsync(_localAircraftIds);
            if (linkResult?.Success == true && linkResult.Data != null)
            {
                var linkedSet = new HashSet<string>(linkResult.Data.LinkedAircraftIds);
                var unlinked = _localAircraftIds.Where(id => !linkedSet.Contains(id)).ToList();

                if (unlinked.Count > 0)
                {
                    _statusBar.Text = $"正在上传 {unlinked.Count} 架飞机...";
                    foreach (var aircraftId in unlinked)
                    {
                        // Each upload is only started here, not awaited; the fixed 2000 ms delay
                        // below is the only wait before downloading.
                        DataSyncService.FireSyncAircraft(aircraftId);
                    }
                    // 给后台上传任务一点时间执行
                    await Task.Delay(2000);
                }
            }

            // ── 第二步：从服务端下载本机数据（过滤非本机飞机） ──
            _statusBar.Text = "正在从服务端下载本机数据...";

            FileLogger.Log("AccountSync: 调用 /api/userdata/roaming?ownDeviceOnly=true");
            // Own-device mode asks only for the data the server holds for this machine.
            var roamingData = await FetchRoamingDataAsync(ownDeviceOnly: true);
            FileLogger.Log($"AccountSync: FetchRoaming result={(roamingData != null ? $"{roamingData.Aircrafts.Count}ac/{roamingData.Configs.Count}cfg/{roamingData.BlackBoxes.Count}bb" : "null")}");

            if (roamingData != null && roamingData.Aircrafts.Count > 0)
            {
                // 客户端再次过滤：只导入本机飞机（防止服务端返回不匹配的飞机）
                var localAcIds = new HashSet<string>(_localAircraftIds);
                var localAircrafts = roamingData.Aircrafts.Where(a => localAcIds.Contains(a.AircraftId)).ToList();
                var matchedAcIds = localAircrafts.Select(a => a.AircraftId).ToHashSet();
                var localConfigs = roamingData.Configs.Where(c => matchedAcIds.Contains(c.AircraftId)).ToList();
                var localBlackboxes = roamingData.BlackBoxes.Where(b => matchedAcIds.Contains(b.AircraftId)).ToList();

                var skipped = roamingData.Aircrafts.Count - localAircrafts.Count;
                FileLogger.Log($"AccountSync: 本地过滤 {roamingData.Aircrafts.Count}→{localAircrafts.Count}ac, 跳过{skipped}");

                if (localAircrafts.Count > 0)
                {
                    // A trimmed payload holding only the matched subsets; DeviceCount is copied,
                    // but the import does not read it.
                    var localData = new RoamingData
                    {
                        DeviceCount = roamingData.DeviceCount,
                        Aircrafts = localAircrafts,
                        Configs = localConfigs,
                        BlackBoxes = localBlackboxes,
                    };

                    // No progress reporter is passed, so the roaming progress bar stays hidden
                    // during a sync.
                    var imported = await ImportServerDataAsync(localData);
                    _statusBar.Text = $"同步本机完成：已下载 {imported} 条服务端数据，跳过 {skipped} 架不匹配飞机";

                    // 关联飞机到当前用户
                    if (matchedAcIds.Count > 0 && LocalUserContext.CurrentUser != null)
                    {
                        var claimResult = await _api.ClaimAircraftsAsync(matchedAcIds.ToList());
                        if (claimResult?.Success == true)
                            FileLogger.Log($"AccountSync: claimed {matchedAcIds.Count} aircrafts");
                    }

                    FileLogger.Log($"AccountSync: imported={imported}");
                }
                else
                {
                    _statusBar.Text = "同步完成（服务端数据在本地无匹配记录）";
                }
            }
            else
            {
                _statusBar.Text = "同步完成（服务端本机数据为空）";
            }

            // 刷新统计
            await LoadAircraftLinkStatusAsync();
            await LoadServerStatsAsync();
        }
        catch (Exception ex)
        {
            _statusBar.Text = "同步失败：" + ex.Message;
            await StandardMessageDialog.ShowErrorAsync(this, $"同步本机失败：{ex.Message}", "同步失败");
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    /// <summary>下载漫游按钮：从服务端漫游下载其它终端数据到本机</summary>
    private async void RoamingBtn_Click(object? sender, RoutedEventArgs e)
    {
        // A Progress<T> created on the UI thread posts its callbacks back to that thread, so the
        // handler can set controls directly. Done 4 of Total 16 sets the bar to 25; a Total of 0
        // leaves the bar as it was.
        var singleProgress = new Progress<RoamingProgressState>(state =>
        {
            _roamingProgressText.Text = state.Message;
            if (state.Total > 0)
            {
                _roamingProgress.Value = state.Done * 100.0 / state.Total;
            }
        });

        try
        {
            SetButtonsEnabled(false);
            _roamingProgress.IsVisible = true;
            _roamingProgressText.IsVisible = true;
            _roamingProgress.Value = 0;
            _roamingProgressText.Text = "正在下载其它终端数据...";
            _statusBar.Text = "正在下载其它终端数据...";

            // Without ownDeviceOnly the fetch uses the default of false, which asks for the data
            // of the account's other devices.
            var roamingData = await FetchRoamingDataAsync();
            if (roamingData == null)
            {
                _statusBar.Text = "下载漫游失败";
                await StandardMessageDialog.ShowErrorAsync(this, "无法获取其它终端数据。", "下载漫游失败");
            }
            else if (roamingData.DeviceCount == 0)
            {
                _statusBar.Text = "当前账号无其它终端";
                await StandardMessageDialog.ShowInfoAsync(this, "当前账号没有其它终端的数据可供下载。", "下载漫游");
            }
            else
            {
                _statusBar.Text = $"发现 {roamingData.Aircrafts.Count} 架飞机（{roamingData.Configs.Count} 配置，{roamingData.BlackBoxes.Count} 黑盒子）...";
                _roamingProgressText.Text = $"发现 {roamingData.Aircrafts.Count} 架飞机（{roamingData.Configs.Count} 配置，{roamingData.BlackBoxes.Count} 黑盒子）...";

                // The whole payload is imported; unlike the sync path, aircraft are not filtered
                // against the local list.
                var imported = await ImportServerDataAsync(roamingData, singleProgress);

                _statusBar.Text = $"漫游完成：从 {roamingData.DeviceCount} 个终端导入了 {imported} 条数据";
                _roamingProgressText.Text = $"✓ 漫游完成：导入 {imported} 条数据";
                _roamingProgress.Value = 100;
                await StandardMessageDialog.ShowSuccessAsync(this, $"已从 {roamingData.DeviceCount} 个其它终端下载数据。\n\n飞机：{roamingData.Aircrafts.Count} 架\n配置：{roamingData.Configs.Count} 条\n黑盒子：{roamingData.BlackBoxes.Count} 个", "下载漫游完成");
                // Local stats are reloaded too, because the import may have added local aircraft,
                // configs and black boxes.
                LoadLocalStats();
                await LoadAircraftLinkStatusAsync();
                await LoadServerStatsAsync();
            }
        }
        catch (Exception ex)
        {
            _statusBar.Text = "漫游失败：" + ex.Message;
            _roamingProgressText.Text = "✗ 漫游失败：" + ex.Message;
            await StandardMessageDialog.ShowErrorAsync(this, $"下载漫游失败：{ex.Message}", "下载漫游失败");
        }
        finally
        {
            SetButtonsEnabled(true);

            // 3 秒后隐藏进度条
            _ = Task.Delay(3000).ContinueWith(_ =>
                Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _roamingProgress.IsVisible = false;
                    _roamingProgressText.IsVisible = false;
                    _roamingProgress.Value = 0;
                }));
        }
    }

    /// <summary>从服务端拉取漫游数据</summary>
    private async Task<RoamingData?> FetchRoamingDataAsync(bool ownDeviceOnly = false)
    {
        // The raw call is outside the try block, so an exception it throws reaches the caller's
        // catch. An empty or whitespace reply returns null after setting the status text.
        var raw = await _api.GetRoamingDataRawAsync(ownDeviceOnly);
        if (string.IsNullOrWhiteSpace(raw))
        {
            _statusBar.Text = "下载失败：服务端无响应";
            return null;
        }

        try
        {
            // The response envelope is read by hand: "success" must be present and true.
            // GetBoolean throws if it is not a boolean, and the catch below turns that into null.
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // ApiResponse.success 是必须字段，必须存在
            if (!root.TryGetProperty("success", out var successProp) || !successProp.GetBoolean())
            {
                var msg = "下载失败";
                // The server message is used when present; a null string value keeps the default
                // text.
                if (root.TryGetProperty("message", out var msgProp))
                    msg = msgProp.GetString() ?? msg;
                _statusBar.Text = msg;
                return null;
            }

            // ApiResponse.data 是必须字段
            if (!root.TryGetProperty("data", out var dataProp))
            {
                _statusBar.Text = "下载失败：响应格式错误";
                return null;
            }

            // 忽略属性名大小写
            var options = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            };
            // Only the "data" subtree is deserialized into RoamingData.
            var data = System.Text.Json.JsonSerializer.Deserialize<RoamingData>(dataProp.GetRawText(), options);

            if (data == null)
            {
                _statusBar.Text = "下载失败：数据解析错误";
                return null;
            }

            // Every successful fetch replaces the status text with the server's counts, including
            // fetches made inside the link check and the sync.
            _statusBar.Text = $"服务端返回：{data.Aircrafts.Count} 架飞机，{data.Configs.Count} 配置，{data.BlackBoxes.Count} 黑盒子";
            return data;
        }
        catch (Exception ex)
        {
            // Any parse or shape error returns null; callers can only tell the causes apart by the
            // status text.
            _statusBar.Text = "下载失败：" + ex.Message;
            return null;
        }
    }

    /// <summary>写入本地 SQLite（含实际文件下载）</summary>
    private async Task<int> ImportServerDataAsync(RoamingData dto, IProgress<RoamingProgressState> progress = null)
    {
        // Counts inserted rows only; updates to existing rows do not add to it.
        var count = 0;

        // 阶段1：导入数据库记录
        using var db = CreateClientDb();
        if (db == null) return 0;

        // Each config and black box is counted twice, once to import it and once to download its
        // file. Example: 2 aircraft, 3 configs and 4 black boxes give 2+3+4+3+4 = 16. Records that
        // are skipped never advance the done count, so it can finish below the total.
        var totalSteps = dto.Aircrafts.Count + dto.Configs.Count + dto.BlackBoxes.Count
            + dto.Configs.Count + dto.BlackBoxes.Count;
        var doneSteps = 0;

        foreach (var ac in dto.Aircrafts)
        {
            // Aircraft without a hardware ID are skipped entirely: they are neither inserted nor
            // updated and take no progress step.
            if (string.IsNullOrEmpty(ac.HardwareId)) continue;
            doneSteps++;
            progress?.Report(new RoamingProgressState(doneSteps, totalSteps, $"导入飞机 {doneSteps}/{totalSteps}：{ac.DisplayName}"));

            // Existing rows are matched by AircraftId, not by hardware ID.
            var existing = db.Aircrafts.FirstOrDefault(a => a.AircraftId == ac.AircraftId);
            if (existing == null)
            {
                // The hardware ID is non-empty at this point; the display name falls back to the
                // hardware ID. SyncStatus is set to 1, the same value the update branch writes.
                var newAircraft = new AircraftRecord
                {
                    AircraftId = ac.AircraftId,
                    HardwareId = ac.HardwareId ?? "",
                    DisplayName = ac.DisplayName ?? ac.HardwareId ?? "FPV",
                    DroneTypeId = ac.DroneTypeId,
                    BrandId = ac.BrandId,
                    Weight = ac.Weight,
                    Blades = ac.Blades,
                    MotorKV = ac.MotorKV,
                    StatorSize = ac.StatorSize,
                    FlightScenes = ac.FlightScenes,
                    BatterySetting = ac.BatterySetting,
                    FlightControllerId = ac.FlightControllerId,
                    FrameNameSlug = ac.FrameNameSlug,
                    FirmwareVersion = ac.FirmwareVersion,
                    FirmwareType = ac.FirmwareType,
                    SyncStatus = 1,
                    CreatedAt = DateTime.UtcNow,
                };
                db.Aircrafts.Add(newAircraft);
                count++;
            }
            else
            {
                // Merge rule: a server value replaces the local one only when it is non-null.
                // HardwareId and CreatedAt are never changed on existing rows.
                existing.DisplayName = ac.DisplayName ?? existing.DisplayName;
                existing.DroneTypeId = ac.DroneTypeId ?? existing.DroneTypeId;
                existing.BrandId = ac.BrandId ?? existing.BrandId;
                existing.Weight = ac.Weight ?? existing.Weight;
                existing.Blades = ac.Blades ?? existing.Blades;
                existing.MotorKV = ac.MotorKV ?? existing.MotorKV;
                existing.StatorSize = ac.StatorSize ?? existing.StatorSize;
                existing.FlightScenes = ac.FlightScenes ?? existing.FlightScenes;
                existing.BatterySetting = ac.BatterySetting ?? existing.BatterySetting;
                existing.FlightControllerId = ac.FlightControllerId ?? existing.FlightControllerId;
                existing.FrameNameSlug = ac.FrameNameSlug ?? existing.FrameNameSlug;
                existing.FirmwareVersion = ac.FirmwareVersion ?? existing.FirmwareVersion;
                existing.FirmwareType = ac.FirmwareType ?? existing.FirmwareType;
                existing.SyncStatus = 1;
            }
        }

        // Saved before the config loop because the Any queries below run against the database, and
        // EF Core queries do not see added entities that have not been saved yet.
        db.SaveChanges();

        // 按飞机批量导入配置
        foreach (var cfg in dto.Configs)
        {
            // Configs whose aircraft is not in the local database are skipped: they are not
            // stored, not queued for download and take no progress step.
            if (db.Aircrafts.Any(a => a.AircraftId == cfg.AircraftId))
            {
                doneSteps++;
                progress?.Report(new RoamingProgressState(doneSteps, totalSteps, $"导入配置 {doneSteps}/{totalSteps}：{cfg.CraftName}"));

                var existing = db.BfConfigs.FirstOrDefault(c => c.ConfigId == cfg.ConfigId);
                if (existing == null)
                {
                    var newCfg = new BfConfigRecord
                    {
                        ConfigId = cfg.ConfigId,
                        AircraftId = cfg.AircraftId ?? "",
                        CraftName = cfg.CraftName,
                        PilotName = cfg.PilotName,
                        FirmwareVersion = cfg.FirmwareVersion,
                        FirmwareType = cfg.FirmwareType,
                        BoardName = cfg.BoardName,
                        ScenesJson = cfg.ScenesJson,
                        SubjectiveTagsJson = cfg.SubjectiveTagsJson,
                        FeatureTagsJson = cfg.FeatureTagsJson,
                        FileSizeBytes = cfg.FileSizeBytes,
                        FileHash = cfg.FileHash,
                        SyncStatus = 1,
                    };
                    db.BfConfigs.Add(newCfg);
                    count++;
                }
                else
                {
                    // Same null-preserving merge; a non-null AircraftId from the server can move
                    // an existing config to another aircraft.
                    existing.AircraftId = cfg.AircraftId ?? existing.AircraftId;
                    existing.CraftName = cfg.CraftName ?? existing.CraftName;
                    existing.PilotName = cfg.PilotName ?? existing.PilotName;
                    existing.FirmwareVersion = cfg.FirmwareVersion ?? existing.FirmwareVersion;
                    existing.FirmwareType = cfg.FirmwareType ?? existing.FirmwareType;
                    existing.BoardName = cfg.BoardName ?? existing.BoardName;
                    existing.ScenesJson = cfg.ScenesJson ?? existing.ScenesJson;
                    existing.SubjectiveTagsJson = cfg.SubjectiveTagsJson ?? existing.SubjectiveTagsJson;
                    existing.FeatureTagsJson = cfg.FeatureTagsJson ?? existing.FeatureTagsJson;
                    existing.FileSizeBytes = cfg.FileSizeBytes ?? existing.FileSizeBytes;
                    existing.FileHash = cfg.FileHash ?? existing.FileHash;
                    existing.SyncStatus = 1;
                }
                // 记录需要下载文件的配置 ID
                _newConfigIds.Add((cfg.ConfigId, cfg.AircraftId ?? ""));
            }
        }

        // 按飞机批量导入黑盒子
        foreach (var bb in dto.BlackBoxes)
        {
            // Black boxes follow the same rule: they are imported only if their aircraft exists
            // locally.
            if (db.Aircrafts.Any(a => a.AircraftId == bb.AircraftId))
            {
                doneSteps++;
                progress?.Report(new RoamingProgressState(doneSteps, totalSteps, $"导入黑盒子 {doneSteps}/{totalSteps}：{bb.BlackBoxId}"));

                var existing = db.BlackBoxes.FirstOrDefault(b => b.BlackBoxId == bb.BlackBoxId);
                if (existing == null)
                {
                    var newBb = new BlackBoxRecord
                    {
                        BlackBoxId = bb.BlackBoxId,
                        AircraftId = bb.AircraftId,
                        BfConfigId = bb.BfConfigId,
                        FileSizeBytes = bb.FileSizeBytes,
                        FileHash = bb.FileHash,
                        FileFormat = bb.FileFormat,
                        SampleRate = bb.SampleRate,
                        HasGPS = bb.HasGPS,
                        TotalDataPoints = bb.TotalDataPoints,
                        DurationMs = bb.DurationMs,
                        SyncStatus = 1,
                    };
                    db.BlackBoxes.Add(newBb);
                    count++;
                }
                else
                {
                    // AircraftId and HasGPS are always overwritten. FileSizeBytes is not nullable
                    // in the DTO, so a size of 0 is treated as absent and the local size is kept.
                    existing.AircraftId = bb.AircraftId;
                    existing.BfConfigId = bb.BfConfigId ?? existing.BfConfigId;
                    existing.FileSizeBytes = bb.FileSizeBytes > 0 ? bb.FileSizeBytes : existing.FileSizeBytes;
                    existing.FileHash = bb.FileHash ?? existing.FileHash;
                    existing.FileFormat = bb.FileFormat ?? existing.FileFormat;
                    existing.SampleRate = bb.SampleRate ?? existing.SampleRate;
                    existing.HasGPS = bb.HasGPS;
                    existing.TotalDataPoints = bb.TotalDataPoints ?? existing.TotalDataPoints;
                    existing.DurationMs = bb.DurationMs ?? existing.DurationMs;
                    existing.SyncStatus = 1;
                }
                // 记录需要下载文件的黑盒子 ID
                _newBlackBoxIds.Add((bb.BlackBoxId, bb.AircraftId ?? "", bb.FileFormat ?? "bbl"));
            }
        }

        // Records are committed before any download starts, so a failed file download never undoes
        // them.
        db.SaveChanges();

        // ── 阶段2：下载文件 ──
        doneSteps = await DownloadImportedFilesAsync(_newConfigIds, _newBlackBoxIds, progress, doneSteps, totalSteps);

        // The queues are emptied once downloading finishes, ready for the next import.
        _newConfigIds.Clear();
        _newBlackBoxIds.Clear();

        // Returns only the number of inserted records; updates and downloaded files are not
        // included.
        return count;
    }

    /// <summary>下载新导入的配置文件和黑盒子文件到本地（返回实际完成的步数）</summary>
    private async Task<int> DownloadImportedFilesAsync(
        List<(string ConfigId, string AircraftId)> configIds,
        List<(string BlackBoxId, string AircraftId, string FileFormat)> blackBoxIds,
        IProgress<RoamingProgressState> progress,
        int doneSteps,
        int totalSteps)
    {
        // Files are downloaded one at a time, in the order they were queued.
        foreach (var (cfgId, acId) in configIds)
        {
            try
            {
                var content = await _api.DownloadConfigTextAsync(cfgId);
                // Empty text writes nothing. Otherwise the file goes to the aircraft's configs
                // folder as the short ID plus ".txt", replacing any existing file.
                if (!string.IsNullOrEmpty(content))
                {
                    var dir = LocalUserContext.GetLocalConfigsDir(acId);
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, LocalUserContext.ToShortId(cfgId) + ".txt");
                    await File.WriteAllTextAsync(path, content);
                }
            }
            catch { }
            doneSteps++;
            progress?.Report(new RoamingProgressState(doneSteps, totalSteps, $"下载配置文件 ({doneSteps}/{totalSteps})"));
        }

        // The tuple comes from `_newBlackBoxIds` as (BlackBoxId, AircraftId, FileFormat). So `acId`
        // holds the black-box id, which is what is passed to the download call and used as the file
        // name, `cfgId` holds the aircraft id that picks the folder, and the format is the
        // extension every reader opens.
        foreach (var (acId, cfgId, fileFormat) in blackBoxIds)
        {
            try
            {
                var bytes = await _api.DownloadBlackboxDataAsync(acId);
                // Null or empty data writes nothing; otherwise the bytes replace any existing file
                // with the same short ID and format.
                if (bytes != null && bytes.Length > 0)
                {
                    var dir = LocalUserContext.GetLocalBlackboxesDir(cfgId);
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, LocalUserContext.ToShortId(acId) + "." + fileFormat);
                    await File.WriteAllBytesAsync(path, bytes);
                }
            }
            catch { }
            doneSteps++;
            progress?.Report(new RoamingProgressState(doneSteps, totalSteps, $"下载黑盒子文件 ({doneSteps}/{totalSteps})"));
        }

        // The advanced counter goes back to ImportServerDataAsync, which does not report anything
        // after it.
        return doneSteps;
    }

    // ==================== 修改昵称 / 修改密码 ====================

    private async void SaveNickname_Click(object? sender, RoutedEventArgs e)
    {
        _nicknameError.IsVisible = false;
        // The input is trimmed first, so leading and trailing spaces are neither saved nor
        // counted; a null Text fails the check below.
        var newName = _newNicknameBox.Text?.Trim();

        if (string.IsNullOrWhiteSpace(newName))
        {
            _nicknameError.Text = "昵称不能为空";
            _nicknameError.IsVisible = true;
            return;
        }

        // Checks the trimmed length in UTF-16 characters; MaxLength already limits typed input to
        // 30.
        if (newName.Length > 30)
        {
            _nicknameError.Text = "昵称不能超过30个字符";
            _nicknameError.IsVisible = true;
            return;
        }

        try
        {
            _statusBar.Text = "保存中...";
            var result = await _api.UpdateProfileAsync(newName);
            if (result?.Success == true)
            {
                // On success the label and input are updated, and the error block is reused in
                // green as the confirmation.
                _currentNickname.Text = newName;
                _newNicknameBox.Text = "";
                _nicknameError.Text = "昵称修改成功";
                _nicknameError.Foreground = new SolidColorBrush(Color.Parse("#00cc66"));
                _nicknameError.IsVisible = true;

                // 同步本地 LoginSession
                var user = LocalUserContext.CurrentUser;
                if (user != null)
                {
                    user.DisplayName = newName;
                    LocalUserContext.SaveLoginSession(user, true);
                }

                _statusBar.Text = "昵称修改成功";
                await StandardMessageDialog.ShowSuccessAsync(this, $"昵称已更新为「{newName}」", "修改成功");
            }
            else
            {
                _nicknameError.Text = result?.Message ?? "修改失败";
                _nicknameError.IsVisible = true;
                _statusBar.Text = "修改失败";
                await StandardMessageDialog.ShowErrorAsync(this, result?.Message ?? "昵称修改失败，请稍后重试。", "修改失败");
            }
        }
        catch (Exception ex)
        {
            _nicknameError.Text = "网络错误：" + ex.Message;
            _nicknameError.IsVisible = true;
            _statusBar.Text = "修改失败：" + ex.Message;
            await StandardMessageDialog.ShowErrorAsync(this, $"网络请求失败：{ex.Message}", "网络异常");
        }
    }

    private async void ChangePassword_Click(object? sender, RoutedEventArgs e)
    {
        _passwordError.IsVisible = false;

        var oldPass = _oldPasswordBox.Text;
        var newPass = _newPasswordBox.Text;
        var confirmPass = _confirmPasswordBox.Text;

        // Checks run in order and stop at the first failure. A whitespace-only old or new password
        // is rejected, and "abc12" (5 characters) fails the minimum-length check.
        if (string.IsNullOrWhiteSpace(oldPass))
        {
            _passwordError.Text = "请输入原密码";
            _passwordError.IsVisible = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(newPass))
        {
            _passwordError.Text = "请输入新密码";
            _passwordError.IsVisible = true;
            return;
        }

        if (newPass.Length < 6)
        {
            _passwordError.Text = "新密码至少需要 6 位字符";
            _passwordError.IsVisible = true;
            return;
        }

        // Exact, case-sensitive comparison; the confirmation must match the new password character
        // for character.
        if (newPass != confirmPass)
        {
            _passwordError.Text = "两次输入的新密码不一致";
            _passwordError.IsVisible = true;
            return;
        }

        try
        {
            _statusBar.Text = "修改中...";
            // The local session is not changed here; the success dialog only asks the user to log
            // in again with the new password.
            var result = await _api.ChangePasswordAsync(oldPass, newPass);
            if (result?.Success == true)
            {
                _oldPasswordBox.Text = "";
                _newPasswordBox.Text = "";
                _confirmPasswordBox.Text = "";
                _passwordError.Text = "密码修改成功";
                _passwordError.Foreground = new SolidColorBrush(Color.Parse("#00cc66"));
                _passwordError.IsVisible = true;
                _statusBar.Text = "密码修改成功";
                await StandardMessageDialog.ShowSuccessAsync(this, "密码已修改成功，请使用新密码重新登录。", "修改成功");
            }
            else
            {
                _passwordError.Text = result?.Message ?? "修改失败";
                _passwordError.IsVisible = true;
                _statusBar.Text = "修改失败";
                await StandardMessageDialog.ShowErrorAsync(this, result?.Message ?? "密码修改失败，请稍后重试。", "修改失败");
            }
        }
        catch (Exception ex)
        {
            _passwordError.Text = "网络错误：" + ex.Message;
            _passwordError.IsVisible = true;
            _statusBar.Text = "修改失败：" + ex.Message;
            await StandardMessageDialog.ShowErrorAsync(this, $"网络请求失败：{ex.Message}", "网络异常");
        }
    }

    private async void UnbindDevice_Click(object? sender, RoutedEventArgs e)
    {
        _unbindError.IsVisible = false;
        _statusBar.Text = "正在解除绑定...";

        // Nothing is sent to the server before the user confirms; cancelling replaces the
        // in-progress status with a cancelled message.
        var confirm = await StandardConfirmDialog.ShowAsync(this,
            "解除当前终端的用户绑定？\n\n解绑后本机终端将切换为匿名状态，\n可重新绑定其他用户，但本机当前用户数据仍保留。",
            title: "解除绑定",
            confirmText: "确认解绑",
            cancelText: "取消",
            iconText: "🔓",
            confirmColor: "#d9534f");
        if (!confirm)
        {
            _statusBar.Text = "已取消";
            return;
        }

        try
        {
            var result = await _api.UnbindDeviceAsync();
            if (result?.Success == true)
            {
                FileLogger.Log("终端解绑成功");
                _statusBar.Text = "解绑成功";
                // 清除本地登录会话
                LocalUserContext.ClearLoginSession();
                // 通知 MainWindow 刷新 nav bar
                OnUnbindCompleted?.Invoke();
                await StandardMessageDialog.ShowInfoAsync(this, "终端绑定已解除，本机已切换为匿名状态。", "解除绑定成功");
                Close();
            }
            else
            {
                // On failure the window stays open with an inline error and no dialog.
                _unbindError.Text = result?.Message ?? "解绑失败，请稍后重试";
                _unbindError.IsVisible = true;
                _statusBar.Text = "解绑失败";
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log("Unbind error: " + ex.Message);
            _unbindError.Text = "网络错误：" + ex.Message;
            _unbindError.IsVisible = true;
            _statusBar.Text = "解绑失败：" + ex.Message;
        }
    }

    // ==================== 工具方法 ====================

    private static TextBlock MakeStatValue(Color? color = null) => new()
    {
        Text = "-",
        FontSize = 13,
        FontWeight = FontWeight.SemiBold,
        Foreground = new SolidColorBrush(color ?? Color.Parse("#e0e0e0")),
    };

    /// <summary>
    /// Removes hyphens and keeps the first four and last four characters with four asterisks
    /// between them. A 32-character hex GUID becomes 12 characters; exactly 4 characters gives
    /// those 4 plus the asterisks.
    /// </summary>
    private static string MaskDeviceId(string guid)
    {
        if (string.IsNullOrEmpty(guid)) return "";
        var clean = guid.Replace("-", "");
        if (clean.Length < 10) return clean.Substring(0, 4) + "****" + (clean.Length > 4 ? clean.Substring(clean.Length - 4) : "");
        return clean.Substring(0, 4) + "****" + clean.Substring(clean.Length - 4);
    }

    /// <summary>
    /// One progress report: steps done, planned total and the caption shown under the bar.
    /// </summary>
    private record RoamingProgressState(int Done, int Total, string Message);

    /// <summary>
    /// Shape of the roaming "data" object. The lists start empty, so a key missing from the JSON
    /// still yields an empty list.
    /// </summary>
    private class RoamingData
    {
        public int DeviceCount { get; set; }
        public List<AircraftDto> Aircrafts { get; set; } = new();
        public List<RoamingCfg> Configs { get; set; } = new();
        public List<RoamingBb> BlackBoxes { get; set; } = new();
    }

    /// <summary>
    /// Config entry of the roaming payload; only ConfigId has a non-null default.
    /// </summary>
    private class RoamingCfg
    {
        public string ConfigId { get; set; } = "";
        public string? AircraftId { get; set; }
        public string? CraftName { get; set; }
        public string? PilotName { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? FirmwareType { get; set; }
        public string? BoardName { get; set; }
        public string? ScenesJson { get; set; }
        public string? SubjectiveTagsJson { get; set; }
        public string? FeatureTagsJson { get; set; }
        public long? FileSizeBytes { get; set; }
        public string? FileHash { get; set; }
    }

    /// <summary>
    /// FileSizeBytes and HasGPS are not nullable, so missing values arrive as 0 and false; the
    /// import treats size 0 as absent but always copies HasGPS.
    /// </summary>
    private class RoamingBb
    {
        public string BlackBoxId { get; set; } = "";
        public string? AircraftId { get; set; }
        public string? BfConfigId { get; set; }
        public long FileSizeBytes { get; set; }
        public string? FileHash { get; set; }
        public string? FileFormat { get; set; }
        public int? SampleRate { get; set; }
        public bool HasGPS { get; set; }
        public int? TotalDataPoints { get; set; }
        public double? DurationMs { get; set; }
    }

    /// <summary>
    /// Places a grey label in column 0 and the given value cell in column 1 of the requested row;
    /// the caller must have defined that row.
    /// </summary>
    private static void AddStatRow(Grid grid, int row, string label, TextBlock valueBlock)
    {
        var labelBlock = new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")),
        };
        grid.Children.Add(labelBlock);
        Grid.SetRow(labelBlock, row);
        Grid.SetColumn(labelBlock, 0);
        grid.Children.Add(valueBlock);
        Grid.SetRow(valueBlock, row);
        Grid.SetColumn(valueBlock, 1);
    }

    /// <summary>
    /// Builds a titled card whose child is a StackPanel. Callers such as BuildStatsTab rely on that
    /// child type to append more content.
    /// </summary>
    private static Border MakeCard(string title, (string Label, TextBlock Value)[] rows)
    {
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#00aaff")),
        });

        if (rows.Length > 0)
        {
            var grid = new Grid
            {
                ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"),
                RowDefinitions = new RowDefinitions(string.Join(",", Enumerable.Range(0, rows.Length).Select(_ => "Auto"))),
                ColumnSpacing = 20,
                RowSpacing = 6,
            };

            for (int i = 0; i < rows.Length; i++)
            {
                var (label, valueBlock) = rows[i];
                var labelBlock = new TextBlock
                {
                    Text = label,
                    FontSize = 13,
                    Foreground = new SolidColorBrush(Color.Parse("#a0a0a0")),
                };
                grid.Children.Add(labelBlock);
                Grid.SetRow(labelBlock, i);
                Grid.SetColumn(labelBlock, 0);
                grid.Children.Add(valueBlock);
                Grid.SetRow(valueBlock, i);
                Grid.SetColumn(valueBlock, 1);
            }

            stack.Children.Add(grid);
        }

        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#0f0f23")),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16),
            BorderBrush = new SolidColorBrush(Color.Parse("#33ffffff")),
            BorderThickness = new Thickness(1),
            Child = stack,
        };
    }

    /// <summary>
    /// Stacks a small grey caption above any input control.
    /// </summary>
    private static StackPanel MakeLabeledField(string label, Control input)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.Parse("#888888")),
            Margin = new Thickness(4, 0, 0, 0),
        });
        panel.Children.Add(input);
        return panel;
    }

    /// <summary>
    /// Frames a control in the same dark rounded style as the text boxes, with a caller-chosen
    /// border colour.
    /// </summary>
    private static Border WrapInBorder(Control content, string borderColor)
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.Parse("#0f0f23")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10),
            BorderBrush = new SolidColorBrush(Color.Parse(borderColor)),
            BorderThickness = new Thickness(1),
            Child = content,
        };
    }

    /// <summary>
    /// Masks input with a bullet character and uses the same styling as the nickname box.
    /// </summary>
    private static TextBox MakePasswordBox(string placeholder)
    {
        return new TextBox
        {
            PasswordChar = '●',
            Watermark = placeholder,
            FontSize = 14,
            Padding = new Thickness(12, 10),
            Background = new SolidColorBrush(Color.Parse("#0f0f23")),
            Foreground = new SolidColorBrush(Color.Parse("#e0e0e0")),
            BorderBrush = new SolidColorBrush(Color.Parse("#3a3a5a")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
        };
    }

    private Button MakePrimaryButton(string text, EventHandler<RoutedEventArgs> onClick)
    {
        var btn = new Button
        {
            Content = text,
            FontSize = 14,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Same base and hover styles as the sync and roaming buttons; callers can add styles
        // afterwards to override them, as the unbind button does.
        btn.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#00aaff"))),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        btn.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(Color.Parse("#0099ee"))),
            }
        });
        btn.Click += onClick;
        return btn;
    }

    // ==================== 客户端数据库工厂 ====================

    private static GardeTro.Comm.Client.Data.ClientDbContext CreateClientDb()
    {
        return MainWindow.CreateClientDb();
    }
}
