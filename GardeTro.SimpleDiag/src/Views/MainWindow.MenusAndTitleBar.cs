/*
 * Loads the plugin market list into the view model, builds the top navigation menu from registered
 * nav items, and sends menu clicks to plugin code; it also handles the custom title bar, the
 * sidebar toggle, the login button and the info dialogs. Menu items built by BuildNavTopMenuItems
 * call OnTopMenuItemClicked, which tries a plugin ClickAction, then a reflected static handler,
 * then a plugin view, then a registrar command. HandlePluginNavItem follows the same chain. The
 * owning plugin of an item is found by matching its Id against loaded plugin keys, longest key
 * first. Login state is read from LocalUserContext and shown in the login button's text and
 * tooltip.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GardeTro.SimpleDiag.Helpers;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;
using GardeTro.Comm.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fetches the market list for the current category and official filter and passes it to the
    /// view model with category display names, the server URL and the versions of loaded plugins.
    /// It returns at once when the market service or view model is not set. Any exception is logged
    /// and becomes a market error, and HttpRequestException gets a fixed network message.
    /// </summary>
    public async Task RefreshMarketPlugins()
    {
        if (_marketService == null || _viewModel == null)
            return;

        // Marks the load as started before the request; the try block below then reaches
        // SetMarketResults or, on an exception, SetMarketError.
        _viewModel.BeginMarketLoad();

        try
        {
            var selectedCategory = _viewModel.SelectedCategory?.Key;
            // The official filter is sent as true when the toggle is on and as null, not false,
            // when it is off.
            bool? officialOnly = _viewModel.OfficialOnly ? true : (bool?)null;
            // An empty category key becomes null, so the service never receives "" for that
            // selection.
            if (string.IsNullOrEmpty(selectedCategory))
                selectedCategory = null;

            var plugins = await _marketService.GetMarketListAsync(selectedCategory, officialOnly);
            var marketUrl = _marketService.MarketUrl ?? "未知";
            // Entries with an empty key are dropped before building the key-to-display-name map;
            // ToDictionary throws on a duplicate key, which lands in the catch and shows as a
            // market error.
            var categoryDict = _viewModel.MarketCategories
                .Where(c => !string.IsNullOrEmpty(c.Key))
                .ToDictionary(c => c.Key, c => c.DisplayName);

            // Maps each loaded plugin's key to its manifest version and skips plugins missing
            // either; if two plugins share a key, the later one in AllPlugins wins.
            var pluginVersionDict = new Dictionary<string, string>();
            if (_pluginManager != null)
            {
                foreach (var p in _pluginManager.AllPlugins)
                {
                    if (!string.IsNullOrEmpty(p.PluginKey) && !string.IsNullOrEmpty(p.Manifest.Version))
                        pluginVersionDict[p.PluginKey] = p.Manifest.Version;
                }
            }

            // A null or empty result still goes through SetMarketResults with no ids, so the view
            // model still gets the category names, server URL and installed versions.
            if (plugins == null || plugins.Count == 0)
            {
                _viewModel.SetMarketResults(
                    Array.Empty<string>(),
                    getName: _ => null,
                    getVersion: _ => null,
                    getAuthor: _ => null,
                    getDescription: _ => null,
                    getDownloadCount: _ => 0,
                    getCategories: _ => new List<string>(),
                    getIsOfficial: _ => false,
                    categoryDisplayNames: categoryDict,
                    serverUrl: marketUrl,
                    installedVersions: pluginVersionDict);
            }
            else
            {
                // Ids keep the service's order, and each getter looks its value up by id in the
                // returned list. With duplicate PluginIds, every getter returns the first matching
                // entry. Missing values fall back to 0, an empty category list or false.
                var pluginIds = plugins.Select(p => p.PluginId).ToList();
                _viewModel.SetMarketResults(
                    pluginIds,
                    getName: id => plugins.FirstOrDefault(p => p.PluginId == id)?.Name,
                    getVersion: id => plugins.FirstOrDefault(p => p.PluginId == id)?.Version,
                    getAuthor: id => plugins.FirstOrDefault(p => p.PluginId == id)?.Author,
                    getDescription: id => plugins.FirstOrDefault(p => p.PluginId == id)?.Description,
                    getDownloadCount: id => plugins.FirstOrDefault(p => p.PluginId == id)?.DownloadCount ?? 0,
                    getCategories: id => plugins.FirstOrDefault(p => p.PluginId == id)?.Categories ?? new List<string>(),
                    getIsOfficial: id => plugins.FirstOrDefault(p => p.PluginId == id)?.IsOfficial ?? false,
                    categoryDisplayNames: categoryDict,
                    serverUrl: marketUrl,
                    installedVersions: pluginVersionDict);
            }

            // The update toast appears at most once: the first refresh that finds any HasUpdate
            // item sets the flag, and later refreshes skip this check.
            if (!_pluginUpdateToastShown && _viewModel != null)
            {
                var updateCount = _viewModel.MarketPluginList.Count(p => p.InstallState == MarketPluginInstallState.HasUpdate);
                if (updateCount > 0)
                {
                    _pluginUpdateToastShown = true;
                    ShowToast("有可更新插件，请去插件市场更新！", "info");
                }
            }
        }
        catch (Exception ex) { FileLogger.Log($"[Market] 刷新插件市场失败: {ex.Message}"); _viewModel.SetMarketError(ex is HttpRequestException ? "无法连接到插件市场服务器，请检查网络或服务器地址" : ex.Message, _marketService.MarketUrl ?? "未知"); }
    }

    /// <summary>
    /// Only routes to a fixed page key through OnNavigationRequested; the manage button below does
    /// the same.
    /// </summary>
    private void OnPluginMarketClick(object? sender, RoutedEventArgs e)
    {
        OnNavigationRequested("plugin-market");
    }

    private void OnPluginManageClick(object? sender, RoutedEventArgs e)
    {
        OnNavigationRequested("plugin-manage");
    }

    /// <summary>
    /// Builds the top menu from TopMenu-area nav items and returns an empty list when no registrar
    /// is set. Roots are items with an empty ParentId, in Order, and each root's direct children,
    /// also in Order, form its submenu. Items nested more than one level below a root are never
    /// looked up.
    /// </summary>
    private List<TopMenuItem> BuildNavTopMenuItems()
    {
        var items = new List<TopMenuItem>();
        if (_navRegistrar == null) return items;

        var navItems = _navRegistrar.GetByArea(NavArea.TopMenu);

        var rootItems = navItems.Where(i => string.IsNullOrEmpty(i.ParentId)).OrderBy(i => i.Order);
        foreach (var root in rootItems)
        {
            var children = navItems.Where(i => i.ParentId == root.Id).OrderBy(i => i.Order).ToList();

            // A root with no children and neither ViewType nor CommandId is skipped, even if it
            // carries a ClickAction or ClickHandlerType.
            if (children.Count == 0 && string.IsNullOrEmpty(root.ViewType) && string.IsNullOrEmpty(root.CommandId))
                continue;

            var capturedRoot = root;
            if (children.Count > 0)
            {
                var childMenuItems = new List<TopMenuItem>();
                foreach (var child in children)
                {
                    // A child whose label is exactly "---" becomes a separator with no Id or
                    // command.
                    if (child.Label == "---")
                    {
                        childMenuItems.Add(new TopMenuItem { IsSeparator = true });
                        continue;
                    }
                    var capturedSub = child;
                    // Children get a fixed icon, and their command calls OnTopMenuItemClicked with
                    // both the child and its root.
                    childMenuItems.Add(new TopMenuItem
                    {
                        Id = child.Id,
                        Icon = "🎓",
                        Label = child.Label,
                        Command = () => OnTopMenuItemClicked(capturedSub, capturedRoot)
                    });
                }
                // Root Ids get a "nav_" prefix, so root "x" yields menu Id "nav_x". A root with
                // children has no icon or command of its own and only opens its submenu.
                items.Add(new TopMenuItem { Id = "nav_" + root.Id, Label = root.Label, Children = childMenuItems });
            }
            else
            {
                // A leaf root passes itself as both the item and its parent, and its icon comes
                // from ToEmoji on IconGlyph.
                items.Add(new TopMenuItem { Id = "nav_" + root.Id, Icon = ToEmoji(root.IconGlyph), Label = root.Label,
                    Command = () => OnTopMenuItemClicked(capturedRoot, capturedRoot) });
            }
        }

        return items;
    }

    /// <summary>
    /// 插件菜单项点击处理
    ///
    /// 说明：
    /// - 优先委托给插件提供的 ClickAction（若存在）
    /// - 否则处理 ClickHandlerType：通过反射调用插件回调
    /// - 否则处理 ViewType：显示插件视图
    /// - 处理 Command：调用 OnMenuItemClicked()
    /// </summary>
    /// <param name="navItem">被点击的菜单项（父菜单或子菜单）</param>
    /// <param name="parentItem">父菜单项</param>
    private void OnTopMenuItemClicked(NavItemInfo navItem, NavItemInfo parentItem)
    {
        // 优先使用插件提供的 ClickAction
        if (navItem.ClickAction != null)
        {
            try
            {
                // The ClickAction path needs the plugin host; if the host is not set yet, the
                // click ends with a warning and does not fall through to the other handlers.
                if (_pluginHost == null)
                {
                    ShowToast("插件宿主尚未初始化完成，请稍后重试", "warning");
                    return;
                }
                navItem.ClickAction.Invoke(_pluginHost);
            }
            catch (Exception ex)
            {
                // An exception from the plugin's action becomes an error toast and a log entry, so
                // it does not leave the click handler.
                ShowToast($"插件菜单点击失败: {ex.Message}", "error");
                FileLogger.LogException(ex, "MenuClickAction");
            }
            return;
        }

        // 回退：处理 ClickHandlerType（插件独立进程菜单）
        if (!string.IsNullOrEmpty(navItem.ClickHandlerType))
        {
            // Each fallback below returns only when the item Id resolves to a loaded plugin key;
            // otherwise control drops to the next case and finally to the generic label toast.
            var pk = GetPluginKeyFromNavItem(navItem);
            if (!string.IsNullOrEmpty(pk))
            {
                InvokePluginClickHandler(pk, navItem.ClickHandlerType);
                return;
            }
        }

        // 回退：如果菜单项有视图，显示视图
        if (!string.IsNullOrEmpty(navItem.ViewType))
        {
            var pluginKey = GetPluginKeyFromNavItem(navItem);
            if (!string.IsNullOrEmpty(pluginKey))
            {
                ShowPluginViewByType(pluginKey, navItem.ViewType, navItem.Id);
                return;
            }
        }
        // 回退：如果菜单项有 Command，调用命令
        if (!string.IsNullOrEmpty(navItem.CommandId))
        {
            var pluginKey = GetPluginKeyFromNavItem(navItem);
            if (!string.IsNullOrEmpty(pluginKey))
            {
                // After the registrar is notified, the item's label is shown as a toast, or an
                // empty one when Label is null.
                _navRegistrar?.OnMenuItemClicked(pluginKey, navItem.Id);
                ShowToast(navItem.Label ?? "", "info");
                return;
            }
        }
        ShowToast($"菜单项: {navItem.Label}", "info");
    }

    /// <summary>
    /// Finds the owning plugin by checking which loaded plugin key, followed by a dot, prefixes the
    /// item Id. Longer keys are tried first: with keys "a" and "a.b", Id "a.b.x" gives "a.b".
    /// Returns null when no plugin manager is set or nothing matches.
    /// </summary>
    private string? GetPluginKeyFromNavItem(NavItemInfo navItem)
    {
        // 尝试从已加载插件中找到匹配的 PluginKey 作为前缀
        // NavItem.Id 格式: {pluginKey}.{subId} 或 {pluginKey}.{suffix}
        var matched = _pluginManager?.AllPlugins
            .OrderByDescending(p => p.PluginKey.Length)
            .FirstOrDefault(p => navItem.Id.StartsWith(p.PluginKey + "."));
        return matched?.PluginKey;
    }

    /// <summary>
    /// 通过反射调用插件的静态无参回调方法
    /// 语法：ClickHandlerType = "命名空间.类名, 程序集名称:方法名"
    /// 例如："GardeTro.Plugins.Builtin.FpvDashboard.FpvManagementPlugin, GardeTro.Plugins.Builtin.FpvDashboard:OnOpenDashboardClick"
    /// </summary>
    private void InvokePluginClickHandler(string pluginKey, string clickHandlerType)
    {
        // Parsing, type lookup and invocation share one try block, so any exception along the way,
        // including one thrown by the target method, becomes an error toast.
        try
        {
            // 分割类型名和方法名
            var lastColonIdx = clickHandlerType.LastIndexOf(':');
            // The split uses the last colon: "Ns.Cls, Asm:Run" gives typeName "Ns.Cls, Asm" and
            // methodName "Run". With no colon the call stops with a format error.
            if (lastColonIdx < 0)
            {
                ShowToast($"ClickHandlerType 格式错误（缺少冒号分隔）: {clickHandlerType}", "error");
                return;
            }

            var typeName = clickHandlerType[..lastColonIdx]; // "命名空间.类名, 程序集名称"
            var methodName = clickHandlerType[(lastColonIdx + 1)..];

            // 从 typeName 中分离类型全名和程序集名
            var commaIdx = typeName.IndexOf(',');
            Type? targetType = null;

            // A comma at index 0, or no comma at all, sends the whole typeName to Type.GetType
            // instead.
            if (commaIdx > 0)
            {
                var fqCls = typeName[..commaIdx].Trim(); // "GardeTro...FpvManagementPlugin"
                var asmName = typeName[(commaIdx + 1)..].Trim(); // "GardeTro.Plugins.Builtin.FpvDashboard"

                // 优先: 从插件的 Instance 类型的程序集加载（Type.GetType 在宿主 AppDomain 中找不到插件类型）
                var pluginInfo = _pluginManager?.AllPlugins.FirstOrDefault(p => p.PluginKey == pluginKey);
                if (pluginInfo?.Instance != null)
                {
                    // On this path asmName is ignored: the class is looked up by full name in
                    // the plugin's own assembly.
                    var pluginAsm = GetPluginAssembly(pluginInfo);
                    targetType = pluginAsm?.GetType(fqCls);
                    FileLogger.Log($"[PluginInvoke] Instance asm: {pluginAsm?.FullName}, fqCls={fqCls}, resolve={targetType?.Name ?? "null"}");
                }

                // 回退: 遍历 AppDomain 所有程序集
                if (targetType == null)
                {
                    // The fallback takes the first loaded assembly whose simple name equals
                    // asmName exactly.
                    var asm = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => a.GetName().Name == asmName);
                    targetType = asm?.GetType(fqCls);
                    FileLogger.Log($"[PluginInvoke] AppDomain fallback: asm={asm?.GetName().Name ?? "null"}, fqCls={fqCls}, resolve={targetType?.Name ?? "null"}");
                }
            }
            else
            {
                // 没有程序集名称 → 直接 Type.GetType
                targetType = Type.GetType(typeName);
                FileLogger.Log($"[PluginInvoke] Type.GetType fallback: typeName={typeName}, resolve={targetType?.Name ?? "null"}");
            }

            if (targetType == null)
            {
                ShowToast($"无法解析 ClickHandlerType: {typeName}", "error");
                return;
            }

            // The target must be a public static method with exactly one IPluginHost parameter;
            // instance methods or other signatures are not found and produce the not-found toast.
            var method = targetType.GetMethod(methodName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                null, new[] { typeof(IPluginHost) }, null);

            if (method == null)
            {
                ShowToast($"插件 {pluginKey} 中未找到方法: {typeName}.{methodName}(IPluginHost)", "error");
                return;
            }

            // Invoked with a null target because the method is static, and with the PluginHost
            // property as its only argument.
            var host = PluginHost;
            method.Invoke(null, new object?[] { host });
        }
        catch (Exception ex)
        {
            ShowToast($"ClickHandlerType 调用失败: {ex.Message}", "error");
        }
    }

    /// <summary>
    /// 查找插件菜单项的元数据（按 PluginKey 前缀）
    /// </summary>
    private NavItemInfo? FindNavItemInfo(string itemId)
    {
        // Returns null when either the registrar or the plugin manager is missing.
        if (_navRegistrar == null || _pluginManager == null)
            return null;

        // itemId 格式: {pluginKey}.{subId}
        foreach (var plugin in _pluginManager.AllPlugins.OrderByDescending(p => p.PluginKey.Length))
        {
            if (itemId.StartsWith(plugin.PluginKey + "."))
            {
                // 从插件已注册的 NavEntries 中查找（含 ViewType/CommandId）
                var entry = plugin.NavEntries.FirstOrDefault(i => i.Id == itemId)
                    ?? _navRegistrar.GetByPlugin(plugin.PluginKey).FirstOrDefault(i => i.Id == itemId);
                if (entry != null)
                    return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same order as OnTopMenuItemClicked: ClickAction, then ClickHandlerType, ViewType
    /// and CommandId, each only when a plugin key resolves, then a generic toast. Here the
    /// ClickAction call has no host check or try block, so its exceptions reach the caller.
    /// </summary>
    private void HandlePluginNavItem(NavItemInfo navItem)
    {
        // 优先使用插件提供的 ClickAction
        if (navItem.ClickAction != null)
        {
            navItem.ClickAction(_pluginHost!);
            return;
        }

        // 回退：处理 ClickHandlerType
        if (!string.IsNullOrEmpty(navItem.ClickHandlerType))
        {
            var pk = GetPluginKeyFromNavItem(navItem);
            if (!string.IsNullOrEmpty(pk))
            {
                InvokePluginClickHandler(pk, navItem.ClickHandlerType);
                return;
            }
        }

        // 回退：处理 ViewType
        if (!string.IsNullOrEmpty(navItem.ViewType))
        {
            var pluginKey = GetPluginKeyFromNavItem(navItem);
            if (!string.IsNullOrEmpty(pluginKey))
            {
                ShowPluginViewByType(pluginKey, navItem.ViewType, navItem.Id);
                return;
            }
        }

        // 回退：处理 Command
        if (!string.IsNullOrEmpty(navItem.CommandId))
        {
            var pluginKey = GetPluginKeyFromNavItem(navItem);
            if (!string.IsNullOrEmpty(pluginKey))
            {
                _navRegistrar?.OnMenuItemClicked(pluginKey, navItem.Id);
                ShowToast(navItem.Label ?? "", "info");
                return;
            }
        }

        ShowToast($"菜单项: {navItem.Label}", "info");
    }

    /// <summary>
    /// 根据 pluginKey + viewType 字符串显示插件视图
    /// </summary>
    private void ShowPluginViewByType(string pluginKey, string viewType, string pageId)
    {
        // Looks the plugin up by exact key; a missing plugin, a null view from CreatePluginView
        // and a thrown exception each end in a toast without navigating.
        var plugin = _pluginManager?.AllPlugins.FirstOrDefault(p => p.PluginKey == pluginKey);
        if (plugin == null)
        {
            ShowToast($"插件 {pluginKey} 未找到", "warning");
            return;
        }

        try
        {
            var pluginView = CreatePluginView(plugin, viewType);
            if (pluginView == null)
            {
                ShowToast($"无法创建视图: {viewType}", "error");
                return;
            }
            // The view is set as PluginContent before navigating, and the page key is "plugin:"
            // plus the page Id, so Id "p.view" navigates to "plugin:p.view".
            _viewModel!.PluginContent = pluginView;
            _viewModel.NavigateTo("plugin:" + pageId);
        }
        catch (Exception ex)
        {
            ShowToast($"加载视图失败: {ex.Message}", "error");
        }
    }

    /// <summary>
    /// 刷新插件状态栏项（从框架 Status 区域接口获取）
    /// </summary>
    public void RefreshPluginStatusBar()
    {
        // The panel is cleared before the registrar check, so it is emptied even when no registrar
        // exists.
        PluginStatusBarItems.Children.Clear();
        if (_navRegistrar == null) return;

        var statusItems = _navRegistrar.GetByArea(NavArea.StatusBar);
        // 将所有状态项的标签拼接后显示
        if (statusItems.Count > 0)
        {
            // Labels are joined with two spaces, so "A" and "B" show as "A  B". With no status
            // items, StatusDynamicInfo keeps its previous value.
            var labels = statusItems.Select(item => item.Label).ToArray();
            _viewModel!.StatusDynamicInfo = string.Join("  ", labels);
        }
    }

    /// <summary>
    /// 切换侧边栏折叠/展开状态
    /// </summary>
    private void ToggleSidebar_Click(object? sender, RoutedEventArgs e)
    {
        // The field holds the state and the view model copies it, so both stay in step while
        // toggling goes through this handler.
        _isSidebarCollapsed = !_isSidebarCollapsed;
        _viewModel.IsSidebarCollapsed = _isSidebarCollapsed;
    }

    /// <summary>
    /// 键盘快捷键：Ctrl+B 切换侧边栏
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Control is tested by bit mask, so Ctrl+Shift+B also toggles. The base handler runs
        // first, and Handled then stops further routing of the key.
        if (e.Key == Key.B && (e.KeyModifiers & KeyModifiers.Control) != 0)
        {
            ToggleSidebar_Click(this, null);
            e.Handled = true;
        }
    }

    // 自定义标题栏拖拽
    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window move drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void TitleBar_DoubleTapped(object? sender, TappedEventArgs e)
    {
        // Double-tapping the title bar uses the same toggle as the maximize button.
        MaximizeWindow(sender, e);
    }

    private void MinimizeWindow(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaximizeWindow(object? sender, RoutedEventArgs e)
    {
        // Any state other than Maximized, Minimized included, goes to Maximized; Maximized goes
        // back to Normal.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    // ===== 登录恢复 =====

    private void RestoreLoginSession()
    {
        // Only an existing session changes the button; without one, the button keeps its current
        // text.
        var session = LocalUserContext.CurrentUser;
        if (session != null)
        {
            UpdateLoginDisplay(session.DisplayName);
        }
    }

    private void UpdateLoginDisplay(string displayName)
    {
        LoginBtnText.Text = displayName;
        // The tooltip is written together with the text, so a caller that needs another tooltip
        // must set it after this call, as logout does.
        LoginBtn.SetValue(ToolTip.TipProperty, $"已登录: {displayName}，点击打开菜单");
    }

    // ===== 登录按钮 =====

    private async void LoginBtn_Click(object? sender, RoutedEventArgs e)
    {
        // With no current user the click opens the login dialog; otherwise it opens the user menu
        // popup.
        if (LocalUserContext.CurrentUser == null)
            await ShowLoginDialogAsync();
        else
            UserMenuPopup.IsOpen = true;
    }

    internal async Task ShowLoginDialogAsync()
    {
        // Shown modally with the shared API client. On a true result the button is refreshed from
        // LocalUserContext, not from the dialog, and only when a user is present.
        var dialog = new global::GardeTro.SimpleDiag.Views.LoginWindow(_apiClient);
        var result = await dialog.ShowDialog<bool>(this);
        if (result)
        {
            var user = LocalUserContext.CurrentUser;
            if (user != null)
                UpdateLoginDisplay(user.DisplayName);
            ShowToast("登录成功", "success");
        }
        // Close runs after the modal result arrives, whether or not login succeeded.
        dialog.Close();
    }

    private async void AccountMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        // The popup closes before any dialog opens; without a current user, the login dialog opens
        // instead of account management.
        UserMenuPopup.IsOpen = false;
        var user = LocalUserContext.CurrentUser;
        if (user == null)
        {
            await ShowLoginDialogAsync();
            return;
        }
        // The account window refreshes the login display itself once it closes.
        OnOpenAccountManage(sender, e);
    }

    private void LogoutMenuItem_Click(object? sender, RoutedEventArgs e)
    {
        UserMenuPopup.IsOpen = false;
        // Logging out with no current user only closes the popup.
        if (LocalUserContext.CurrentUser == null) return;
        // The session is cleared before the button is reset. The tooltip is set after
        // UpdateLoginDisplay because that call writes a logged-in tooltip.
        LocalUserContext.ClearLoginSession();
        UpdateLoginDisplay("登录");
        LoginBtn.SetValue(ToolTip.TipProperty, "登录/注册");
        ShowToast("已退出登录", "info");
    }

    /// <summary>
    /// 显示更新对话框
    /// </summary>
    private async Task ShowUpdateDialogAsync()
    {
        // The current version text is passed in, and the update dialog is awaited until it closes.
        var currentVersionStr = Comm.GetVersionText();
        await UpdateDialog.ShowAsync(this, currentVersionStr);
    }

    /// <summary>
    /// 反馈建议 — 显示抖音号
    /// </summary>
    private void ShowFeedbackDialog()
    {
        // The info dialog starts without being awaited, so the method returns while the dialog is
        // still open.
        _ = GardeTro.UI.Dialogs.StandardMessageDialog.ShowInfoAsync(
            this,
            "开发者抖音: @示例开发者\n有更多意见、建议可以关注抖音号，进讨论群！",
            "反馈建议");
    }

    /// <summary>
    /// 显示关于对话框
    /// </summary>
    private void ShowAboutDialog()
    {
        var currentVersionStr = Comm.GetVersionText();
        var message = $"云隼航模-FPV助理 (GardeTro SimpleDiag)\r\n" +
                      $"穿越机飞控诊断工具\r\n\r\n" +
                      $"版本: v{currentVersionStr}\r\n\r\n" +
                      $"技术栈: .NET 10 + Avalonia 12\r\n" +
                      $"开发方: 蓝石工作室 (Fenvalio)\r\n\r\n" +
                      $"Copyright (C) {DateTime.Now.Year} 云隼航模 & 蓝石工作室";
        // As with the feedback dialog, the task is discarded and not awaited.
        _ = GardeTro.UI.Dialogs.StandardMessageDialog.ShowInfoAsync(this, message, "关于 SimpleDiag");
    }
}
