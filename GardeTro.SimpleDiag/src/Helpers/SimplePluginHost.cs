/*
 * Acts as the application-wide host behind the plugins. The constructor receives the fixed
 * services and directories, and the main window later supplies its view and status callbacks and
 * itself through the three setters. Until those setters run, ShowPluginView, SetStatusText and
 * ShowToast do nothing. MainWindow throws until SetMainWindow runs, and GetService cannot return
 * the window before then. Host identity and the runtime directory are read live from the manager.
 */
using System;
using System.Linq;
using GardeTro.Comm.Client;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using GardeTro.SimpleDiag.Views;
using Microsoft.Extensions.Logging;

namespace GardeTro.SimpleDiag.Helpers;

/// <summary>
/// 应用级插件宿主（PluginManager.HostServices）。Each plugin's own PluginHost forwards here;
/// Navigation is the window's registrar, and the view, status and toast calls go to the callbacks
/// and window the main window hands over.
/// </summary>
public sealed class SimplePluginHost : IPluginHost
{
    private readonly PluginManager _manager;
    private readonly ILogger _logger;
    private readonly SimpleNavRegistrar _navigation;
    private readonly string _userDataDir;
    private readonly string _pluginInstallDir;
    private readonly string _pluginDir;
    private readonly string _localGuid;
    private readonly IFcService _fc;
    private readonly PluginMarketService _marketService;
    private readonly ServiceApiClient _apiClient;
    /// <summary>
    /// Stays null until SetShowViewCallback is called, and ShowPluginView drops the call silently
    /// while it is null.
    /// </summary>
    private Action<object, string>? _showView;
    private Action<string>? _setStatusText;
    private MainWindow? _mainWindow;

    public SimplePluginHost(PluginManager manager, ILogger logger, SimpleNavRegistrar navigation,
        string userDataDir, string pluginInstallDir, string pluginDir, string localGuid,
        IFcService fc, PluginMarketService marketService, ServiceApiClient apiClient)
    {
        _manager = manager;
        _logger = logger;
        _navigation = navigation;
        _userDataDir = userDataDir;
        _pluginInstallDir = pluginInstallDir;
        _pluginDir = pluginDir;
        _localGuid = localGuid;
        _fc = fc;
        _marketService = marketService;
        _apiClient = apiClient;
    }

    public void SetShowViewCallback(Action<object, string> showView) => _showView = showView;

    public void SetStatusTextCallback(Action<string> setStatusText) => _setStatusText = setStatusText;

    public void SetMainWindow(MainWindow mainWindow) => _mainWindow = mainWindow;

    /// <summary>
    /// The host's own services, found by type; any other type is not offered.
    /// </summary>
    public T GetService<T>() where T : class
    {
        // Order matters here: OfType yields every match and the first one wins, so
        // GetService<object>() returns the API client. Null entries, such as the window before
        // SetMainWindow, are skipped by OfType.
        object?[] services = [_apiClient, _marketService, _manager, _fc, _navigation, _mainWindow];
        return services.OfType<T>().FirstOrDefault()
               ?? throw new NotSupportedException($"宿主未提供服务: {typeof(T).FullName}");
    }

    public string HostAppId => _manager.HostAppId;
    public string HostAppVersion => _manager.HostAppVersion;
    public INavigationRegistrar Navigation => _navigation;
    public IMessageBus MessageBus => NullMessageBus.Instance;
    public IFcService? Fc => _fc;
    public ILogger Logger => _logger;
    public string UserDataDir => _userDataDir;
    public string PluginRuntimeDir => _manager.PluginRuntimeDir;
    public string LocalGuid => _localGuid;
    public string PluginDir => _pluginDir;
    public string PluginInstallDir => _pluginInstallDir;

    public void ShowPluginView(object control, string pageId) => _showView?.Invoke(control, pageId);

    public void SetStatusText(string text) => _setStatusText?.Invoke(text);

    /// <summary>
    /// Before SetMainWindow a toast is dropped without error, unlike the MainWindow property below,
    /// which throws.
    /// </summary>
    public void ShowToast(string text, string level = "info") => _mainWindow?.ShowToast(text, level);

    public object MainWindow => _mainWindow
        ?? throw new NotSupportedException("MainWindow requires host integration.");
}
