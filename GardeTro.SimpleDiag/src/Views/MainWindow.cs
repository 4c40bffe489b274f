/*
 * Builds the window's top menu and sidebar, and fills their plugin parts from the plugin manager's
 * loaded plugins and from the entries the nav registrar returns for each area. SetupTopMenu puts
 * the static menus in place first. RefreshPluginMenu and RefreshPluginNav then rebuild only the
 * plugin-contributed parts, so they can be called again after any plugin change, as the
 * install-from-file handler does. Clicking a plugin page either runs the entry's click callback or
 * creates the page's view type from the plugin's own load context. Plugin refreshes do nothing
 * until both _pluginManager and _navRegistrar are set.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using GardeTro.SimpleDiag.ViewModels;
using GardeTro.SimpleDiag.Views;
using GardeTro.SimpleDiag.Helpers;
using GardeTro.Plugins.Framework;
using GardeTro.Comm.Client;
using GardeTro.Comm;
using System;
using System.Linq;
using GardeTro.UI.Controls;
using GardeTro.Plugins.Market;
using System.Threading.Tasks;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    #region 插件菜单动态构建

    /// <summary>刷新顶部菜单中的插件菜单</summary>
    public void RefreshPluginMenu()
    {
        // Both fields are required, so calling this before the plugin system is set up leaves the
        // menu as it is.
        if (_pluginManager == null || _navRegistrar == null) return;

        // 复制当前顶部菜单项
        var items = new System.Collections.Generic.List<TopMenuItem>(TopMenu.Items);
        
        // 找到 plugins 菜单项索引
        var pluginsIdx = items.FindIndex(m => m.Id == "plugins");
        // Without a "plugins" item, only the nav_ top-level part below runs.
        if (pluginsIdx >= 0)
        {
            // 获取提供命令集的活跃插件
            var activePluginKeys = _pluginManager.ActivePlugins
                .Where(p => p.Manifest.Capabilities.HasFlag(PluginCapability.PluginMenu))
                .Select(p => p.PluginKey).ToHashSet();
            
            // Each refresh starts again from market, manage and a separator, so plugin commands
            // follow that separator and do not pile up across calls.
            var menuItems = BuildPluginBaseMenuItems();

            // 添加插件通过导航 API 注册的命令
            foreach (var item in _navRegistrar.GetByArea(NavArea.PluginMenu))
            {
                // An entry is kept only if its Id starts with the key of an active plugin that
                // declares the PluginMenu capability, so entries of stopped plugins drop out. When
                // no key matches, FirstOrDefault on the string set yields null.
                var pluginKey = activePluginKeys.FirstOrDefault(k => item.Id.StartsWith(k));
                if (pluginKey != null)
                {
                    // The callback is copied to a local so the menu lambda holds that value.
                    // Entries without a callback only show a toast naming the Id.
                    var clickAction = item.ClickAction;
                    menuItems.Add(new TopMenuItem
                    {
                        Id = $"pluginmenu_{item.Id}",
                        Icon = "🔧",
                        Label = item.Label,
                        Command = (clickAction != null)
                            ? new Action(() => clickAction(_pluginHost!))
                            : new Action(() => ShowToast($"插件命令: {item.Id}", "info"))
                    });
                }
            }
            
            menuItems.Add(new TopMenuItem { IsSeparator = true });
            // The install command passes null for sender and args; the handler reads neither.
            menuItems.Add(new TopMenuItem
            {
                Id = "plugin_install",
                Icon = "📎",
                Label = "从文件安装...",
                Command = new Action(() => OnPluginInstallFromFile(null, null!))
            });

            // The children are replaced outright, which keeps repeated refreshes idempotent.
            items[pluginsIdx].Children = menuItems;
        }

        // 先清除插件贡献的顶级菜单（Id 以 nav_ 开头）
        items.RemoveAll(m => m.Id.StartsWith("nav_", StringComparison.Ordinal));
        
        // 获取插件贡献的顶级菜单
        var topMenuItems = BuildNavTopMenuItems();
        
        // 插入到 plugins 菜单项之前（plugins 始终在最后）
        var pluginsIdx2 = items.FindIndex(m => m.Id == "plugins");
        // With the static layout [file, plugins, help], pluginsIdx2 is 1, so nav items a and b
        // give [file, a, b, plugins, help]. If "plugins" sits at index 0, neither branch runs and
        // the nav top menus are not added.
        if (pluginsIdx2 > 0 && topMenuItems.Count > 0)
        {
            items.InsertRange(pluginsIdx2, topMenuItems);
        }
        else if (pluginsIdx2 < 0 && topMenuItems.Count > 0)
        {
            // 没有 plugins 菜单项，追加到最后
            items.AddRange(topMenuItems);
        }
        
        // One assignment publishes the rebuilt list.
        TopMenu.Items = items;
    }

    #endregion

    #region 侧边栏导航构建（去硬编码）

    /// <summary>刷新侧边栏中的插件导航（动态 API 最终方案）</summary>
    public void RefreshPluginNav()
    {
        if (_pluginManager == null || _navRegistrar == null) return;

        // SidebarItems is edited in place, so stale plugin entries must be removed before new ones
        // are added.
        var sidebarItems = _viewModel.SidebarItems;

        // 1. 清除之前插件贡献的侧边栏项（不动系统基础导航项）
        sidebarItems.RemoveAll(i => i.Id.StartsWith("plugin-sidebar:"));
        // All three kinds of earlier plugin entries are removed, so running this twice gives the
        // same sidebar as running it once.
        sidebarItems.RemoveAll(i => i.Id == "plugin_section");
        sidebarItems.RemoveAll(i => i.Id.StartsWith("plugin:"));

        // 2. 插件贡献的 SidebarRoot + SidebarChild
        var sidebarEntries = _navRegistrar.GetByArea(NavArea.Sidebar);
        if (sidebarEntries.Count > 0)
        {
            // Roots are entries with no ParentId, ordered by Order. Children are matched to roots
            // below.
            var roots = sidebarEntries.Where(e => string.IsNullOrEmpty(e.ParentId))
                .OrderBy(e => e.Order).ToList();
            var children = sidebarEntries.Where(e => !string.IsNullOrEmpty(e.ParentId)).ToList();

            // 构建侧边栏导航项
            var builtSidebarItems = new System.Collections.Generic.List<NavMenuItem>();

            foreach (var root in roots)
            {
                var navItem = new NavMenuItem
                {
                    Id = $"plugin-sidebar:{root.Id}",
                    Icon = ToEmoji(root.IconGlyph ?? ""),
                    Label = root.Label
                };

                // A child appears only under a root whose Id equals its ParentId; children of
                // unregistered roots are not shown.
                var childEntries = children
                    .Where(c => c.ParentId == root.Id)
                    .OrderBy(c => c.Order).ToList();
                foreach (var child in childEntries)
                {
                    navItem.Children.Add(new NavMenuItem
                    {
                        Id = $"plugin-sidebar:{child.Id}",
                        Icon = ToEmoji(child.IconGlyph ?? ""),
                        Label = child.Label
                    });
                }
                builtSidebarItems.Add(navItem);
            }

            // 插入到系统设置之前（设置状态栏上方）
            // "settings" sits in SidebarFooterItems, below every SidebarItems entry, so the end of
            // SidebarItems is the place just above it.
            var settingsIdx = _viewModel.SidebarFooterItems.Any(i => i.Id == "settings") ? sidebarItems.Count : -1;
            // When no "settings" item is in the footer, settingsIdx is -1 and the built plugin
            // roots are not inserted at all.
            if (settingsIdx >= 0 && builtSidebarItems.Count > 0)
            {
                sidebarItems.InsertRange(settingsIdx, builtSidebarItems);
            }
        }

        // 3. 增量更新运行时插件集合节点（plugins，扩展功能）：如已存在则只更新子项
        var activePluginsItem = sidebarItems.FirstOrDefault(i => i.Id == "plugins");
        // Page entries exist only if the plugins node is already present; otherwise this step is
        // skipped.
        if (activePluginsItem != null)
        {
            // The list is rebuilt from scratch on each call, so plugins that stopped lose their
            // page entry.
            var pagesChildren = new System.Collections.Generic.List<NavMenuItem>();

            var pluginNavItems = _navRegistrar.GetByArea(NavArea.Page);
            foreach (var plugin in _pluginManager.ActivePlugins)
            {
                // Only active plugins that declare the Page capability and also registered a Page
                // entry get a child.
                if (plugin.Manifest.Capabilities.HasFlag(PluginCapability.Page))
                {
                    // The prefix includes the dot, so key "scope" matches "scope.main" but not
                    // "scopex.main".
                    var navEntry = pluginNavItems.FirstOrDefault(i => i.Id.StartsWith(plugin.PluginKey + "."));
                    if (navEntry != null)
                    {
                        // The Id uses the "plugin:" prefix that ShowPluginPage strips to recover
                        // the key. The label falls back to the manifest name when the entry has
                        // none.
                        pagesChildren.Add(new NavMenuItem
                        {
                            Id = $"plugin:{plugin.PluginKey}",
                            Icon = ToEmoji(navEntry?.IconGlyph ?? "🔌"),
                            Label = navEntry?.Label ?? plugin.Manifest.Name
                        });
                    }
                }
            }
            // The children are replaced as a whole, leaving the node's own fields untouched.
            activePluginsItem.Children = pagesChildren;
        }

        // 通知侧边栏重建导航
        NavSidebar.RebuildNav();
    }

    /// <summary>将文本符号（如 ⚙）转换为 emoji（️⚙️）以便 TextBlock 渲染彩色</summary>
    private static string ToEmoji(string glyph)
    {
        // PUA 转 emoji
        return glyph switch
        {
            "\uE7BE" => "🧰",    // PUA → 工具箱 emoji
            "\uE946" => "ℹ\uFE0F",    // PUA → info emoji
            "\uE713" => "⚙\uFE0F",    // PUA → gear emoji
            "\uE8BD" => "💬",    // PUA → feedback emoji
            "\uE774" => "📦",    // PUA → package emoji
            "\uE930" => "✅",    // PUA → check emoji
            _ => glyph.Length == 1 && glyph[0] >= 0xE000 ? "🔌" : glyph // 未知 PUA → 默认插件 emoji
        };
    }

    /// <summary>打开插件贡献的页面视图（点击插件侧边栏页面时）</summary>
    private void ShowPluginPage(string navId)
    {
        // navId 格式：plugin:PluginKey
        var pluginKey = navId.Substring("plugin:".Length);
        // The search covers AllPlugins, not only active ones, so a plugin that is present but not
        // Running gets a warning instead of a silent no-op.
        var plugin = _pluginManager?.AllPlugins.FirstOrDefault(p => p.PluginKey == pluginKey);
        if (plugin == null || plugin.State != PluginState.Running)
        {
            ShowToast($"插件 {pluginKey} 未运行", "warning");
            return;
        }

        // 查找该插件注册的页面导航项
        var pageNavItems = _navRegistrar?.GetByArea(NavArea.Page);
        // Same key-plus-dot prefix match as the sidebar uses, so the page opened here is the one
        // whose entry produced the sidebar item.
        var pageEntry = pageNavItems?.FirstOrDefault(i => i.Id.StartsWith($"{pluginKey}."));
        // A click callback takes precedence over ViewType. Exceptions it throws become an error
        // toast and do not reach the caller.
        if (pageEntry?.ClickAction != null)
        {
            // 插件注册了页面点击回调，调用它（让插件自己创建页面视图）
            try
            {
                pageEntry.ClickAction.Invoke(_pluginHost!);
            }
            catch (Exception ex)
            {
                ShowToast($"插件页面加载失败: {ex.Message}", "error");
            }
        }
        else if (pageEntry?.ViewType != null)
        {
            // 插件通过 ViewType 注册页面视图（延迟实例化）
            try
            {
                var viewObj = CreatePluginView(plugin, pageEntry.ViewType);
                if (viewObj != null)
                {
                    // The content is set before navigating, so the page shows the new view when it
                    // appears.
                    _viewModel.PluginContent = viewObj;
                    _viewModel.NavigateTo(navId);
                }
                else
                {
                    ShowToast($"无法创建插件视图: {pageEntry.ViewType}", "error");
                }
            }
            catch (Exception ex)
            {
                ShowToast($"加载插件视图失败: {ex.Message}", "error");
            }
        }
        else
        {
            ShowToast($"插件 {pluginKey} 没有注册视图类型或点击动作", "warning");
        }
    }

    /// <summary>通过插件的程序集创建视图对象</summary>
    private static object? CreatePluginView(LoadedPluginInfo plugin, string viewTypeFullName)
    {
        // The view type is looked up only in the plugin's own assembly; a type from any other
        // assembly resolves to null.
        var pluginAssembly = GetPluginAssembly(plugin);
        // With no matching load context, the caller reports that the view could not be created.
        if (pluginAssembly == null) return null;

        // Assembly-qualified names are cut at the first comma: "Ns.View, MyPlugin" gives
        // "Ns.View". A name with no comma is used as it is.
        var typeNameParts = viewTypeFullName.IndexOf(',');
        var typePart = typeNameParts > 0
            ? viewTypeFullName.Substring(0, typeNameParts).Trim()
            : viewTypeFullName;

        var type = pluginAssembly.GetType(typePart);
        // Activator.CreateInstance needs a parameterless constructor. If it throws, the exception
        // is caught in ShowPluginPage and shown as a toast.
        return type != null ? Activator.CreateInstance(type) : null;
    }

    /// <summary>
    /// The plugin's own assembly. Instance is the framework's SafePluginWrapper, so the assembly is
    /// taken from the plugin's load context (its runtime folder is named by the LocalGuid), by the
    /// assembly name EntryType gives.
    /// </summary>
    private static System.Reflection.Assembly? GetPluginAssembly(LoadedPluginInfo plugin)
    {
        var entryType = plugin.Manifest.EntryType;
        // "Ns.Entry, MyPlugin" gives "MyPlugin". Without a comma, asmName is null and the first
        // assembly of the matching context is returned.
        var asmName = entryType.Contains(',') ? entryType[(entryType.IndexOf(',') + 1)..].Trim() : null;
        return System.Runtime.Loader.AssemblyLoadContext.All.OfType<PluginLoadContext>()
            .Where(c => System.IO.Path.GetFileName(c.RuntimeDirectory) == plugin.LocalGuid)
            .SelectMany(c => c.Assemblies)
            .FirstOrDefault(a => asmName == null || a.GetName().Name == asmName);
    }

    #endregion

    #region 顶部菜单栏

    private void SetupTopMenu()
    {
        // Only static menus are set here. Plugin children and nav_ menus come from
        // RefreshPluginMenu later.
        TopMenu.Items = BuildStaticMenus();
    }

    /// <summary>构建静态菜单（相对稳定的菜单项）</summary>
    private System.Collections.Generic.List<TopMenuItem> BuildStaticMenus()
    {
        var menus = new System.Collections.Generic.List<TopMenuItem>();
        
        // 文件菜单
        menus.Add(new TopMenuItem
        {
            Id = "file", Label = "文件",
            Children =
            [
                new TopMenuItem
                {
                    Id = "file_mydata", Icon = "📁", Label = "我的数据",
                    Command = new Action(() =>
                    {
                        try
                        {
                            // With UseShellExecute, the OS opens the user data folder in its file
                            // manager. A failure is only logged.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = LocalUserContext.UserDir,
                                UseShellExecute = true
                            });
                        }
                        catch (Exception ex) { FileLogger.Log($"[Menu] 打开数据目录失败: {ex.Message}"); }
                    })
                },
                new TopMenuItem
                {
                    Id = "file_clearcache", Icon = "🗑\uFE0F", Label = "清理缓存",
                    Command = new Action(() =>
                    {
                        try
                        {
                            var cacheDir = System.IO.Path.Combine(LocalUserContext.UserDir, "_cache");
                            if (System.IO.Directory.Exists(cacheDir))
                            {
                                // The recursive delete removes the whole cache folder. A missing
                                // folder is skipped, and errors such as locked files are logged,
                                // not shown.
                                System.IO.Directory.Delete(cacheDir, true);
                                FileLogger.Log($"[Menu] 缓存目录已清理");
                            }
                        }
                        catch (Exception ex) { FileLogger.Log($"[Menu] 清理缓存失败: {ex.Message}"); }
                    })
                },
                new TopMenuItem { IsSeparator = true },
                new TopMenuItem { Id = "file_exit", Icon = "🚪", Label = "退出", IsDanger = true, Command = new Action(() => Close()) }
            ]
        });

        // 插件菜单（子菜单由 RefreshPluginMenu 动态填充）
        menus.Add(new TopMenuItem
        {
            Id = "plugins", Label = "插件",
            Children = BuildPluginBaseMenuItems()
        });

        // 帮助菜单
        menus.Add(new TopMenuItem
        {
            Id = "help", Icon = "?", Label = "帮助",
            Children =
            [
                new TopMenuItem { Id = "help_update", Icon = "🔔", Label = "检查更新", Command = new Action(async () => await ShowUpdateDialogAsync()) },
                new TopMenuItem { Id = "help_docs", Icon = "📖", Label = "使用文档", Shortcut = "F1" },
                new TopMenuItem { Id = "help_social", Icon = "💬", Label = "反馈建议", Command = new Action(() => ShowFeedbackDialog()) },
                new TopMenuItem { IsSeparator = true },
                new TopMenuItem { Id = "help_about", Icon = "ℹ\uFE0F", Label = "关于SimpleDiag", Command = new Action(() => ShowAboutDialog()) }
            ]
        });

        return menus;
    }

    /// <summary>构建插件菜单的基础项（市场、管理）</summary>
    private System.Collections.Generic.List<TopMenuItem> BuildPluginBaseMenuItems()
    {
        // A new list is returned on each call, so the startup menu and later refreshes never share
        // one list instance.
        return new System.Collections.Generic.List<TopMenuItem>
        {
            new TopMenuItem { Id = "plugin_market", Icon = "🎮", Label = "插件市场", Command = new Action(() => OnNavigationRequested("plugin-market")) },
            new TopMenuItem { Id = "plugin_manage", Icon = "⚙\uFE0F", Label = "管理插件", Command = new Action(() => OnNavigationRequested("plugin-manage")) },
            new TopMenuItem { IsSeparator = true },
        };
    }

    /// <summary>
    /// As an async void handler, it catches every exception itself, because an escaping exception
    /// would not reach any caller.
    /// </summary>
    private async void OnPluginInstallFromFile(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_pluginManager == null)
        {
            ShowToast("插件管理器未初始化", "error");
            return;
        }

        try
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择插件安装包",
                AllowMultiple = false,
                FileTypeFilter = [
                    new FilePickerFileType("插件包") { Patterns = ["*.zip", "*.nupkg"] },
                    new FilePickerFileType("所有文件") { Patterns = ["*"] }
                ]
            });

            // A cancelled picker returns an empty list, which ends the handler quietly.
            if (files.Count == 0) return;

            var file = files[0];
            var filePath = file.Path.LocalPath;
            ShowToast($"正在安装插件：{System.IO.Path.GetFileName(filePath)}...", "info");

            // The manager reports the outcome as a bool. Details of a failure are only in the log,
            // so the path to that log is shown to the user.
            var success = await _pluginManager.InstallFromFileAsync(filePath);
            if (success)
            {
                ShowToast("插件安装成功！", "success");
                // Menu, sidebar and status bar are rebuilt so the new plugin's entries show up.
                RefreshPluginMenu();
                // Menu, sidebar and status bar are refreshed in this order after a successful
                // install.
                RefreshPluginNav();
                RefreshPluginStatusBar();
            }
            else
            {
                // A placeholder is shown when no log path is known.
                var logPath = FileLogger.AppLogPath ?? "未知";
                ShowToast($"插件安装失败，详情请查看日志文件: {logPath}", "error");
                FileLogger.Log("Plugin", $"安装失败: {System.IO.Path.GetFileName(filePath)}, 日志文件: {logPath}");
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log($"[Plugin] 从文件安装失败: {ex.Message}");
            ShowToast($"安装失败: {ex.Message}", "error");
        }
    }

    /// <summary>加载插件市场分类并刷新（在 MainWindow 内部处理逻辑绑定）</summary>
    private async Task LoadMarketCategoriesAndRefreshAsync()
    {
        if (_marketService == null || _viewModel == null) return;
        // Categories are fetched only while one or fewer are loaded, so later calls reuse the
        // loaded list. An empty fetch result leaves the current list as it is.
        if (_viewModel.MarketCategories.Count <= 1)
        {
            try
            {
                var categories = await _marketService.GetCategoriesAsync();
                if (categories.Count > 0)
                    _viewModel.LoadMarketCategories(categories);
            }
            catch (Exception ex)
            { FileLogger.Log($"[Market] 加载分类列表失败: {ex.Message}"); }
        }
        // The plugin list refresh runs even when fetching categories failed.
        await RefreshMarketPlugins();
    }

    #endregion
}
