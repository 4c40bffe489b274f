/*
 * Per-plugin implementation of the host interface that forwards most calls to the PluginManager's
 * HostServices while keeping the plugin's own paths and local identifier. Members that must return
 * a value (GetService, Navigation, MainWindow) throw NotSupportedException when the host has not
 * supplied the service. MessageBus falls back to the no-op bus, Fc returns null, and the view,
 * status-text and toast calls are silently skipped. HostServices is read on every access, so
 * services attached to the manager after this host was created are still seen.
 */
namespace GardeTro.Plugins.Framework;
using System.Text.Json;
using GardeTro.Comm.Client;
using Microsoft.Extensions.Logging;

/// <summary>为每个插件创建独立的 Host 实例。</summary>
internal sealed class PluginHost : IPluginHost
{
    private readonly PluginManager _manager;
    private readonly ILogger _logger;
    private readonly string _pluginInstallPath;
    private readonly string _pluginRuntimePath;
    private readonly string _localGuid;

    /// <summary>
    /// Paths and GUID are fixed at construction; nothing here creates or checks the directories.
    /// </summary>
    public PluginHost(PluginManager manager, ILogger logger,
        string pluginInstallPath, string pluginRuntimePath, string localGuid)
    {
        _manager = manager;
        _logger = logger;
        _pluginInstallPath = pluginInstallPath;
        _pluginRuntimePath = pluginRuntimePath;
        _localGuid = localGuid;
    }

    /// <summary>
    /// Delegates to the host's resolver, and throws rather than returning null when the manager has
    /// no host services attached.
    /// </summary>
    public T GetService<T>() where T : class
    {
        var host = _manager.HostServices;
        if (host is null)
            throw new NotSupportedException("Service resolution requires DI integration in the host application.");
        return host.GetService<T>();
    }

    public string HostAppId => _manager.HostAppId;
    public string HostAppVersion => _manager.HostAppVersion;

    public INavigationRegistrar Navigation
    {
        get
        {
            var navigation = _manager.HostServices?.Navigation;
            if (navigation is null)
                throw new NotSupportedException("Navigation registrar requires host integration.");
            return navigation;
        }
    }

    public IMessageBus MessageBus => _manager.HostServices?.MessageBus ?? NullMessageBus.Instance;

    public IFcService? Fc => _manager.HostServices?.Fc;

    public ILogger Logger => _logger;

    public string UserDataDir
    {
        get
        {
            var dir = LocalUserContext.UserDir;
            return Path.Combine(dir);
        }
    }

    public string PluginRuntimeDir => _manager.PluginRuntimeDir;
    public string LocalGuid => _localGuid;
    /// <summary>
    /// PluginDir maps to the runtime path, not the install path; PluginInstallDir exposes the
    /// install path.
    /// </summary>
    public string PluginDir => _pluginRuntimePath;
    public string PluginInstallDir => _pluginInstallPath;

    public void ShowPluginView(object control, string pageId)
    {
        _manager.HostServices?.ShowPluginView(control, pageId);
    }

    public void SetStatusText(string text)
    {
        _manager.HostServices?.SetStatusText(text);
    }

    public void ShowToast(string text, string level = "info")
    {
        _manager.HostServices?.ShowToast(text, level);
    }

    public object MainWindow
    {
        get
        {
            var mainWindow = _manager.HostServices?.MainWindow;
            if (mainWindow is null)
                throw new NotSupportedException("MainWindow requires host integration.");
            return mainWindow;
        }
    }
}
