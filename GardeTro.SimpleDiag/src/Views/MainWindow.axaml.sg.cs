/*
 * Builds the main window's whole visual tree in code: an undecorated window with a transparent
 * background, whose rounded root border holds a toast layer over a three-row grid (title bar,
 * sidebar plus content area, status bar). Nearly every dynamic value comes from a
 * ReflectionBinding on a property name that is resolved against the DataContext at run time, so
 * the view model must expose those exact names or the binding simply stays empty. Pages are
 * switched by per-page boolean flags, not by swapping content. Controls that other code needs are
 * registered in a NameScope that is attached and completed at the end of BuildLayout, and
 * InitializeComponent then copies them into the fields with FindControl.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GardeTro.UI.Controls;

namespace GardeTro.SimpleDiag.Views {
    public partial class MainWindow : Avalonia.Controls.Window {
        /// <summary>
        /// These fields stay null until InitializeComponent has run BuildLayout and looked each one
        /// up by its registered name. Other registered names, such as ContentArea or
        /// LogoutMenuItem, have no field and can only be reached through the window's NameScope.
        /// </summary>
        internal TopMenuBar TopMenu;
        internal NavSidebar NavSidebar;
        internal Button LoginBtn;
        internal TextBlock LoginBtnText;
        internal Popup UserMenuPopup;
        internal ConnectionPage ConnectionPageView;
        internal BlackboxPage BlackboxPageView;
        internal CliToolBoxView CliToolBoxPageView;
        internal StackPanel PluginStatusBarItems;

        /// <summary>
        /// Builds the window through BuildLayout, then fills the named-control fields from its
        /// NameScope.
        /// </summary>
        private void InitializeComponent() {
            BuildLayout();
            TopMenu = this.FindControl<TopMenuBar>("TopMenu");
            NavSidebar = this.FindControl<NavSidebar>("NavSidebar");
            LoginBtn = this.FindControl<Button>("LoginBtn");
            LoginBtnText = this.FindControl<TextBlock>("LoginBtnText");
            UserMenuPopup = this.FindControl<Popup>("UserMenuPopup");
            ConnectionPageView = this.FindControl<ConnectionPage>("ConnectionPageView");
            BlackboxPageView = this.FindControl<BlackboxPage>("BlackboxPageView");
            CliToolBoxPageView = this.FindControl<CliToolBoxView>("CliToolBoxPageView");
            PluginStatusBarItems = this.FindControl<StackPanel>("PluginStatusBarItems");
        }

        /// <summary>
        /// Creates every control, wires bindings and handlers, and registers named controls in a
        /// local NameScope that is only attached to the window in its last two statements. Running
        /// it twice on the same window would build a second tree and replace Content.
        /// </summary>
        private void BuildLayout() {
            // Setting a control's Name does not register it here. Each control that must be
            // findable is passed explicitly to Register with the same string.
            var nameScope = new NameScope();

            // The window opens at 1200 by 975 and can be shrunk to no less than 1000 by 800.
            Title = "SimpleDiag";
            Width = 1200;
            Height = 975;
            MinWidth = 1000;
            MinHeight = 800;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // An alpha of 00 makes the window surface fully transparent, and the transparency hint
            // asks the platform to honour that. As a result, only rootBorder's rounded, clipped
            // shape is visible, and its 8-pixel corners show whatever lies behind the window.
            Background = Brush.Parse("#00FFFFFF");
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            CanResize = true;
            ShowInTaskbar = true;
            // With system decorations off, the title bar and the minimize, maximize and close
            // buttons built below are the only chrome the window has.
            WindowDecorations = WindowDecorations.None;

            // ClipToBounds makes the rounded corner radius also clip the children, so the title
            // bar and status bar backgrounds cannot paint past the curved corners.
            var rootBorder = new Border {
                Background = Brush.Parse("#FF0F0F1A"),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true,
                BorderBrush = Brush.Parse("#FF4A6A8A"),
                BorderThickness = new Thickness(1)
            };
            Content = rootBorder;

            // A plain Panel stacks its children in the same space. The toast host and the main
            // grid therefore overlap, and ZIndex decides which one is drawn on top.
            var rootPanel = new Panel();
            rootBorder.Child = rootPanel;

            // Toast
            var toastHost = new Border {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 48, 20, 0),
                ZIndex = 1000
            };
            // ShowToast on the DataContext alone controls whether the toast is shown. Nothing here
            // hides it after a delay.
            toastHost.Bind(Visual.IsVisibleProperty, new ReflectionBinding("ShowToast"));
            Grid.SetRowSpan(toastHost, 2);
            rootPanel.Children.Add(toastHost);

            var toast = new Border {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16, 12, 16, 12),
                BorderThickness = new Thickness(1)
            };
            toast.Classes.Add("toast");
            // The toast border colour is derived from ToastType through a converter looked up by
            // resource key. If the lookup returns nothing, or returns something that is not an
            // IValueConverter, the cast yields null and the raw ToastType value is bound without
            // conversion.
            toast.Bind(Border.BorderBrushProperty, new ReflectionBinding("ToastType") {
                Converter = this.FindResource("ToastTypeToColorConverter") as IValueConverter
            });
            toastHost.Child = toast;

            var toastContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            toast.Child = toastContent;

            var toastIcon = new TextBlock { FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            toastIcon.Bind(TextBlock.TextProperty, new ReflectionBinding("ToastIcon"));
            toastContent.Children.Add(toastIcon);

            var toastMessage = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
            toastMessage.Bind(TextBlock.TextProperty, new ReflectionBinding("ToastMessage"));
            toastContent.Children.Add(toastMessage);

            // Main grid
            var mainGrid = new Grid {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Background = Brush.Parse("#FF0F0F1A")
            };
            // mainGrid is added after the toast host, so it would normally draw on top. The toast
            // host's ZIndex of 1000 keeps the toast above it anyway, and the top margin of 48
            // places the toast 8 pixels below the 40-pixel title bar.
            rootPanel.Children.Add(mainGrid);

            // Title bar
            var titleBar = new Border {
                Height = 40,
                BorderBrush = Brush.Parse("#33FFFFFF"),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            // Row 0 is sized Auto, so its height is set by the fixed 40-pixel title bar. Row 1
            // takes all the height left over once rows 0 and 2 are measured.
            Grid.SetRow(titleBar, 0);
            // These two handlers are attached once, to the full-width title bar. Its gradient
            // background makes the whole strip hit-testable, including the empty areas between the
            // buttons.
            titleBar.PointerPressed += TitleBar_PointerPressed;
            titleBar.DoubleTapped += TitleBar_DoubleTapped;
            titleBar.Background = new LinearGradientBrush {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = {
                    new GradientStop(Color.Parse("#FF1A1A2E"), 0),
                    new GradientStop(Color.Parse("#FF0F0F1A"), 1)
                }
            };
            mainGrid.Children.Add(titleBar);

            // Column layout: logo (0), menu (1), a star column (2) that takes the remaining width
            // and centres the connection button, login button (3), and window buttons (4).
            var titleGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto") };
            titleBar.Child = titleGrid;

            // The logo is loaded synchronously from an embedded avares resource. If the asset is
            // not in the built assembly, AssetLoader.Open throws and window construction fails.
            var logo = new Image {
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://SimpleDiag/logo.png"))),
                Width = 28,
                Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 8, 0)
            };
            Grid.SetColumn(logo, 0);
            logo.Bind(ToolTip.TipProperty, new ReflectionBinding("AppDisplayName"));
            titleGrid.Children.Add(logo);

            var topMenu = new TopMenuBar { Name = "TopMenu", VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(topMenu, 1);
            nameScope.Register("TopMenu", topMenu);
            titleGrid.Children.Add(topMenu);

            // This button and the status bar dot further down both bind Fill to StatusColor, so
            // the two connection indicators always show the same colour.
            var connectionButton = new Button {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            Grid.SetColumn(connectionButton, 2);
            connectionButton.Classes.Add("connection-status-btn");
            connectionButton.Click += ConnectionStatusButton_Click;
            ToolTip.SetTip(connectionButton, "点击连接/断开飞控");
            titleGrid.Children.Add(connectionButton);

            var connectionContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            connectionButton.Content = connectionContent;

            var titleStatusDot = new Ellipse { Width = 8, Height = 8 };
            titleStatusDot.Bind(Shape.FillProperty, new ReflectionBinding("StatusColor"));
            connectionContent.Children.Add(titleStatusDot);

            var connectionStatusText = new TextBlock { FontSize = 12, Foreground = Brush.Parse("#FFC0C0C0") };
            connectionStatusText.Bind(TextBlock.TextProperty, new ReflectionBinding("ConnectionStatus"));
            connectionContent.Children.Add(connectionStatusText);

            // The alpha of 00 in the background leaves only the thin 1-pixel border and the
            // content visible, while the button stays clickable across its whole padded area.
            var loginBtn = new Button {
                Name = "LoginBtn",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Background = Brush.Parse("#00FFFFFF"),
                BorderBrush = Brush.Parse("#33FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(10, 4, 10, 4),
                Foreground = Brush.Parse("#FFC0C0C0"),
                FontSize = 12
            };
            Grid.SetColumn(loginBtn, 3);
            nameScope.Register("LoginBtn", loginBtn);
            loginBtn.Click += LoginBtn_Click;
            ToolTip.SetTip(loginBtn, "登录/注册");
            titleGrid.Children.Add(loginBtn);

            var loginContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            loginBtn.Content = loginContent;

            // The icon is drawn from inline path data scaled into a 12 by 12 box. It has no
            // Foreground of its own, so it takes the colour inherited from the button.
            loginContent.Children.Add(new PathIcon {
                Data = Geometry.Parse("M12,4 C14.2091,4 16,5.79086 16,8 C16,10.2091 14.2091,12 12,12 C9.79086,12 8,10.2091 8,8 C8,5.79086 9.79086,4 12,4 Z M12,14 C15.3137,14 18,15.7909 18,18 L18,20 L6,20 L6,18 C6,15.7909 8.68629,14 12,14 Z"),
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The initial text is a literal. The named registration lets code replace it through
            // the LoginBtnText field after InitializeComponent.
            var loginBtnText = new TextBlock { Name = "LoginBtnText", Text = "登录", FontSize = 12 };
            nameScope.Register("LoginBtnText", loginBtnText);
            loginContent.Children.Add(loginBtnText);

            // User menu
            var userMenuPopup = new Popup {
                Name = "UserMenuPopup",
                PlacementTarget = loginBtn,
                Placement = PlacementMode.BottomEdgeAlignedRight,
                IsLightDismissEnabled = true,
                IsOpen = false,
                HorizontalOffset = -4,
                VerticalOffset = 4
            };
            // Adding the popup to titleGrid puts it in the window's logical tree, so it inherits
            // the window's DataContext and styles.
            Grid.SetColumn(userMenuPopup, 3);
            nameScope.Register("UserMenuPopup", userMenuPopup);
            titleGrid.Children.Add(userMenuPopup);

            var userMenuBorder = new Border {
                Background = Brush.Parse("#FF1A1A2E"),
                BorderBrush = Brush.Parse("#33FFFFFF"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                MinWidth = 160,
                BoxShadow = BoxShadows.Parse("0 4 12 0 #80000000")
            };
            userMenuPopup.Child = userMenuBorder;

            var userMenuItems = new StackPanel();
            userMenuBorder.Child = userMenuItems;

            // The menu items are Buttons styled through the user-menu-item class. Stretch
            // alignment makes each item as wide as the menu, which is at least 160 pixels, while
            // its content stays left-aligned.
            var accountMenuItem = new Button {
                Name = "AccountMenuItem",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            nameScope.Register("AccountMenuItem", accountMenuItem);
            accountMenuItem.Classes.Add("user-menu-item");
            accountMenuItem.Click += AccountMenuItem_Click;
            userMenuItems.Children.Add(accountMenuItem);

            var accountContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            accountMenuItem.Content = accountContent;
            accountContent.Children.Add(new TextBlock { Text = "💬", FontSize = 14 });
            accountContent.Children.Add(new TextBlock { Text = "账号管理", FontSize = 13 });

            userMenuItems.Children.Add(new Separator {
                Background = Brush.Parse("#33FFFFFF"),
                Margin = new Thickness(6, 4, 6, 4)
            });

            var logoutMenuItem = new Button {
                Name = "LogoutMenuItem",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            nameScope.Register("LogoutMenuItem", logoutMenuItem);
            logoutMenuItem.Classes.Add("user-menu-item");
            logoutMenuItem.Click += LogoutMenuItem_Click;
            userMenuItems.Children.Add(logoutMenuItem);

            var logoutContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            logoutMenuItem.Content = logoutContent;
            logoutContent.Children.Add(new TextBlock { Text = "🚪", FontSize = 14 });
            logoutContent.Children.Add(new TextBlock {
                Text = "退出登录",
                FontSize = 13,
                Foreground = Brush.Parse("#FFFF8080")
            });

            // Window controls
            var windowControls = new StackPanel {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 4, 8, 4)
            };
            Grid.SetColumn(windowControls, 4);
            titleGrid.Children.Add(windowControls);

            var minimizeButton = new Button();
            minimizeButton.Click += MinimizeWindow;
            minimizeButton.Classes.Add("window-control-btn");
            ToolTip.SetTip(minimizeButton, "最小化");
            minimizeButton.Content = new TextBlock {
                Text = "—",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            windowControls.Children.Add(minimizeButton);

            var maximizeButton = new Button();
            maximizeButton.Click += MaximizeWindow;
            maximizeButton.Classes.Add("window-control-btn");
            ToolTip.SetTip(maximizeButton, "最大化");
            maximizeButton.Content = new TextBlock {
                Text = "□",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            windowControls.Children.Add(maximizeButton);

            var closeButton = new Button();
            closeButton.Click += CloseWindow;
            closeButton.Classes.Add("window-control-btn");
            closeButton.Classes.Add("close");
            ToolTip.SetTip(closeButton, "关闭");
            closeButton.Content = new TextBlock {
                Text = "✕",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            windowControls.Children.Add(closeButton);

            // Body: sidebar and content
            var bodyGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            Grid.SetRow(bodyGrid, 1);
            mainGrid.Children.Add(bodyGrid);

            var navSidebar = new NavSidebar { Name = "NavSidebar" };
            nameScope.Register("NavSidebar", navSidebar);
            // The sidebar's items, footer items, selected item id and collapsed state all come
            // from the DataContext. Binding SelectedItemId to CurrentPage ties the highlighted
            // entry to the current page.
            navSidebar.Bind(NavSidebar.ItemsProperty, new ReflectionBinding("SidebarItems"));
            navSidebar.Bind(NavSidebar.FooterItemsProperty, new ReflectionBinding("SidebarFooterItems"));
            navSidebar.Bind(NavSidebar.SelectedItemIdProperty, new ReflectionBinding("CurrentPage"));
            navSidebar.Bind(NavSidebar.IsCollapsedProperty, new ReflectionBinding("IsSidebarCollapsed"));
            // The sidebar gets the values of this window's ExpandedWidth and CollapsedWidth
            // members once, at build time. Later changes to those members are not passed on by
            // this code.
            navSidebar.ExpandedWidth = ExpandedWidth;
            navSidebar.CollapsedWidth = CollapsedWidth;
            navSidebar.ShowSeparatorAfterStandalone = false;
            navSidebar.Background = Brush.Parse("#FF1A1A2E");
            navSidebar.BorderBrush = Brush.Parse("#33FFFFFF");
            navSidebar.NavigationRequested += OnNavigationRequested;
            bodyGrid.Children.Add(navSidebar);

            // ContentArea sets no DataContext of its own, so it inherits the window's.
            var contentArea = new Border { Name = "ContentArea", Background = Brush.Parse("#FF0F0F1A") };
            Grid.SetColumn(contentArea, 1);
            nameScope.Register("ContentArea", contentArea);
            bodyGrid.Children.Add(contentArea);

            // contentGrid has a single cell holding three layers: the scrolling built-in pages,
            // the hangar page and the plugin content. Each layer's own boolean flag decides
            // whether it is visible. If more than one flag is true at once, the layers overlap in
            // the same cell.
            var contentGrid = new Grid();
            contentArea.Child = contentGrid;

            // Disabling horizontal scrolling limits the pages to the viewport width so they wrap
            // or stretch instead of growing sideways. Vertical scrolling appears only when the
            // visible pages are taller than the area.
            var builtinScroller = new ScrollViewer {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            builtinScroller.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageNormalBuiltin"));
            contentGrid.Children.Add(builtinScroller);

            // Inside a StackPanel, hidden children take up no space. When exactly one page flag is
            // true, that page sits alone at the top below the 32-pixel top margin.
            var builtinPages = new StackPanel { Margin = new Thickness(24, 32, 24, 24) };
            builtinScroller.Content = builtinPages;

            // Each built-in page is created once and kept alive for the lifetime of the window.
            // Switching pages only changes IsVisible, so a page keeps its state while hidden.
            var connectionPageView = new ConnectionPage { Name = "ConnectionPageView" };
            nameScope.Register("ConnectionPageView", connectionPageView);
            connectionPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageConnection"));
            builtinPages.Children.Add(connectionPageView);

            var blackboxPageView = new BlackboxPage { Name = "BlackboxPageView" };
            nameScope.Register("BlackboxPageView", blackboxPageView);
            blackboxPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageBlackbox"));
            builtinPages.Children.Add(blackboxPageView);

            var knowledgeBasePageView = new KnowledgeBasePage { Name = "KnowledgeBasePageView" };
            nameScope.Register("KnowledgeBasePageView", knowledgeBasePageView);
            knowledgeBasePageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageKnowledgeBase"));
            builtinPages.Children.Add(knowledgeBasePageView);

            var cliToolBoxPageView = new CliToolBoxView { Name = "CliToolBoxPageView" };
            nameScope.Register("CliToolBoxPageView", cliToolBoxPageView);
            // Unlike its neighbours, this flag is read from ContentArea's DataContext, not from the
            // view's own DataContext (the CLI toolbox view model).
            cliToolBoxPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("DataContext.IsPageCliToolBox") { Source = contentArea });
            // The ContentArea source in the binding above only resolves to the window's view model
            // while ContentArea keeps inheriting its DataContext. Giving ContentArea its own
            // DataContext would change which object IsPageCliToolBox is read from.
            builtinPages.Children.Add(cliToolBoxPageView);

            var logPageView = new LogPage { Name = "LogPageView" };
            nameScope.Register("LogPageView", logPageView);
            logPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageLog"));
            builtinPages.Children.Add(logPageView);

            var settingsPageView = new SettingsPage { Name = "SettingsPageView" };
            nameScope.Register("SettingsPageView", settingsPageView);
            settingsPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageSettings"));
            builtinPages.Children.Add(settingsPageView);

            var pluginMarketPageView = new PluginMarketPage { Name = "PluginMarketPageView" };
            nameScope.Register("PluginMarketPageView", pluginMarketPageView);
            pluginMarketPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPagePluginMarket"));
            builtinPages.Children.Add(pluginMarketPageView);

            var pluginManagePageView = new PluginManagePage { Name = "PluginManagePageView" };
            nameScope.Register("PluginManagePageView", pluginManagePageView);
            pluginManagePageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPagePluginManage"));
            builtinPages.Children.Add(pluginManagePageView);

            // The hangar page sits outside the scroller, directly in contentGrid, so it gets the
            // full height of the area and does its own scrolling. Its margin of 24, 32, 24, 24
            // matches the built-in page stack so the edges line up.
            var myHangarPageView = new MyHangarPage { Name = "MyHangarPageView" };
            nameScope.Register("MyHangarPageView", myHangarPageView);
            myHangarPageView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPageMyHangar"));
            myHangarPageView.Margin = new Thickness(24, 32, 24, 24);
            contentGrid.Children.Add(myHangarPageView);

            // The plugin view's content is whatever object PluginContent holds. Stretching both
            // the control and its content alignment makes a plugin's view fill the whole content
            // cell instead of shrinking to its desired size.
            var pluginContentView = new ContentControl { Name = "PluginContentView" };
            nameScope.Register("PluginContentView", pluginContentView);
            pluginContentView.Bind(ContentControl.ContentProperty, new ReflectionBinding("PluginContent"));
            pluginContentView.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsPagePluginContent"));
            pluginContentView.HorizontalAlignment = HorizontalAlignment.Stretch;
            pluginContentView.VerticalAlignment = VerticalAlignment.Stretch;
            pluginContentView.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            pluginContentView.VerticalContentAlignment = VerticalAlignment.Stretch;
            contentGrid.Children.Add(pluginContentView);

            // Status bar
            var statusBar = new Border {
                Background = Brush.Parse("#FF1A1A2E"),
                Padding = new Thickness(16, 0, 16, 0),
                BorderBrush = Brush.Parse("#33FFFFFF"),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            Grid.SetRow(statusBar, 2);
            mainGrid.Children.Add(statusBar);

            // Row 0 holds the 26-pixel status line. Row 1 is a fixed 6-pixel strip for the height
            // resize handle, so the status bar is 32 pixels tall plus its 1-pixel top border.
            var statusBarGrid = new Grid { RowDefinitions = new RowDefinitions("Auto,6") };
            statusBar.Child = statusBarGrid;

            // The idle grid and the writing grid share this single cell. Their IsVisible bindings,
            // one on IsWriting and one on its negation, make sure only one of them shows at a
            // time.
            var statusRow = new Grid();
            Grid.SetRow(statusRow, 0);
            statusBarGrid.Children.Add(statusRow);

            var idleStatus = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Height = 26
            };
            // The leading exclamation mark is Avalonia's binding negation, so this grid is visible
            // exactly when IsWriting is false.
            idleStatus.Bind(Visual.IsVisibleProperty, new ReflectionBinding("!IsWriting"));
            statusRow.Children.Add(idleStatus);

            var statusInfo = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(statusInfo, 0);
            idleStatus.Children.Add(statusInfo);

            var connectionInfo = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusInfo.Children.Add(connectionInfo);

            var statusDot = new Ellipse { Width = 8, Height = 8 };
            statusDot.Bind(Shape.FillProperty, new ReflectionBinding("StatusColor"));
            statusDot.VerticalAlignment = VerticalAlignment.Center;
            connectionInfo.Children.Add(statusDot);

            var statusText = new TextBlock {
                FontSize = 12,
                Foreground = Brush.Parse("#FFA0A0A0"),
                VerticalAlignment = VerticalAlignment.Center
            };
            statusText.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusText"));
            connectionInfo.Children.Add(statusText);

            statusInfo.Children.Add(new TextBlock {
                Text = "|",
                Foreground = Brush.Parse("#33FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var firmwareInfo = new TextBlock {
                FontSize = 12,
                Foreground = Brush.Parse("#FFA0A0A0"),
                VerticalAlignment = VerticalAlignment.Center
            };
            firmwareInfo.Bind(TextBlock.TextProperty, new ReflectionBinding("FirmwareInfo"));
            statusInfo.Children.Add(firmwareInfo);

            statusInfo.Children.Add(new TextBlock {
                Text = "|",
                Foreground = Brush.Parse("#33FFFFFF"),
                VerticalAlignment = VerticalAlignment.Center
            });

            var dynamicInfo = new TextBlock {
                FontSize = 12,
                Foreground = Brush.Parse("#FFA0A0A0"),
                VerticalAlignment = VerticalAlignment.Center
            };
            dynamicInfo.Bind(TextBlock.TextProperty, new ReflectionBinding("StatusDynamicInfo"));
            statusInfo.Children.Add(dynamicInfo);

            // The plugin items panel sits in the star column between the fixed status info and the
            // app version. It belongs to the idle grid, so its items are hidden while a write is
            // in progress.
            var pluginStatusBarItems = new StackPanel {
                Name = "PluginStatusBarItems",
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pluginStatusBarItems, 1);
            nameScope.Register("PluginStatusBarItems", pluginStatusBarItems);
            idleStatus.Children.Add(pluginStatusBarItems);

            var appVersion = new TextBlock { FontSize = 12, Foreground = Brush.Parse("#FF666666") };
            Grid.SetColumn(appVersion, 2);
            appVersion.Bind(TextBlock.TextProperty, new ReflectionBinding("AppVersion"));
            idleStatus.Children.Add(appVersion);

            var writingStatus = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Height = 26
            };
            writingStatus.Bind(Visual.IsVisibleProperty, new ReflectionBinding("IsWriting"));
            statusRow.Children.Add(writingStatus);

            var writingIcon = new TextBlock {
                Text = "⏳",
                FontSize = 14,
                Foreground = Brush.Parse("#FF00D4FF"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(writingIcon, 0);
            writingStatus.Children.Add(writingIcon);

            var progressGrid = new Grid {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(progressGrid, 1);
            writingStatus.Children.Add(progressGrid);

            // The bar maps WriteProgressPercent onto a range from 0 to 100. For example, a value
            // of 42.5 fills 42.5% of the 160-pixel track, which is 68 pixels. Values outside the
            // range are clamped to 0 or 100.
            var writeProgress = new ProgressBar();
            Grid.SetColumn(writeProgress, 0);
            writeProgress.Bind(RangeBase.ValueProperty, new ReflectionBinding("WriteProgressPercent"));
            writeProgress.Minimum = 0;
            writeProgress.Maximum = 100;
            writeProgress.Width = 160;
            writeProgress.Height = 6;
            writeProgress.VerticalAlignment = VerticalAlignment.Center;
            writeProgress.Margin = new Thickness(0, 0, 10, 0);
            writeProgress.Background = Brush.Parse("#FF16213E");
            writeProgress.Foreground = Brush.Parse("#FF00D4FF");
            writeProgress.CornerRadius = new CornerRadius(3);
            progressGrid.Children.Add(writeProgress);

            var writeProgressText = new TextBlock {
                FontSize = 12,
                Foreground = Brush.Parse("#FF00D4FF"),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeight.SemiBold
            };
            Grid.SetColumn(writeProgressText, 1);
            writeProgressText.Bind(TextBlock.TextProperty, new ReflectionBinding("WriteProgressText"));
            progressGrid.Children.Add(writeProgressText);

            // The warning text is a fixed literal shown next to the progress whenever the writing
            // grid is visible.
            var writingWarning = new TextBlock {
                Text = "请勿关闭程序",
                FontSize = 11,
                Foreground = Brush.Parse("#FFFF6B6B"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0)
            };
            Grid.SetColumn(writingWarning, 2);
            writingStatus.Children.Add(writingWarning);

            // An alpha of 00 keeps the strip invisible, but because it has a non-null brush it
            // still receives pointer presses. With no background at all it could not be hit.
            var heightResizeHandle = new Panel {
                Background = Brush.Parse("#00FFFFFF"),
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth)
            };
            Grid.SetRow(heightResizeHandle, 1);
            heightResizeHandle.PointerPressed += OnResizeHeight;
            statusBarGrid.Children.Add(heightResizeHandle);

            // Corner resize grip
            var windowResizeGrip = new Panel {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 16,
                Height = 16,
                Margin = new Thickness(0),
                Cursor = new Cursor(StandardCursorType.SizeAll)
            };
            // The grip shares row 2 with the status bar but is added to mainGrid after it. That
            // places it above the status bar in both drawing and hit testing, so a press on the
            // bottom-right 16 by 16 pixels reaches OnResizeWindow and not the status bar
            // underneath.
            Grid.SetRow(windowResizeGrip, 2);
            windowResizeGrip.PointerPressed += OnResizeWindow;
            windowResizeGrip.IsHitTestVisible = true;
            windowResizeGrip.Background = Brush.Parse("#00FFFFFF");
            mainGrid.Children.Add(windowResizeGrip);

            // The scope must be attached before InitializeComponent calls FindControl, or every
            // lookup returns null. Complete marks the scope as finished, so any further Register
            // calls must be placed before it.
            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }
    }
}
