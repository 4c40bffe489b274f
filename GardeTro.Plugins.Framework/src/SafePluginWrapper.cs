/*
 * Wraps a plugin so exceptions from its code are logged to FileLogger rather than escaping
 * unrecorded. Initialization failures are marked crashed and become a false result, start failures
 * are marked and rethrown, and stop, dispose and pre-uninstall errors are only logged. Lifecycle
 * hooks are forwarded only when the inner plugin implements IPluginLifecycle, so the manager can
 * call them on any wrapped plugin.
 */
namespace GardeTro.Plugins.Framework;

using GardeTro.Comm.Client;
using Microsoft.Extensions.Logging;
using System.Runtime.Loader;

internal sealed class SafePluginWrapper : IPlugin, IPluginLifecycle
{
    private readonly IPlugin _inner;
    private readonly string _pluginKey;
    private readonly PluginManager _manager;

    /// <summary>
    /// The key tags every log line and crash report; the manager receives the crash notifications.
    /// </summary>
    public SafePluginWrapper(IPlugin inner, string pluginKey, PluginManager manager)
    {
        _inner = inner;
        _pluginKey = pluginKey;
        _manager = manager;
        FileLogger.Log("SafePlugin", $"[{pluginKey}] SafePluginWrapper created");
    }

    public string Id => _safeGet(() => _inner.Id, nameof(Id));
    public PluginManifest Manifest => _safeGet(() => _inner.Manifest, nameof(Manifest));
    public PluginState State => _safeGet(() => _inner.State, nameof(State));

    /// <summary>
    /// After the crash is recorded, the caller sees the same false result as a plugin that declined
    /// to load.
    /// </summary>
    public async Task<bool> InitializeAsync(IPluginHost host, CancellationToken cancellationToken = default)
    {
        FileLogger.Log("SafePlugin", $"[{_pluginKey}] InitializeAsync START");
        try
        {
            var result = await _inner.InitializeAsync(host, cancellationToken);
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] InitializeAsync DONE, result={result}");
            return result;
        }
        catch (Exception ex)
        {
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] InitializeAsync CRASHED: {ex.GetType().Name}: {ex.Message}");
            FileLogger.LogException(ex, "SafePlugin.Init." + _pluginKey);
            _manager.MarkPluginCrashed(_pluginKey, ex);
            return false;
        }
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        FileLogger.Log("SafePlugin", $"[{_pluginKey}] StartAsync START");
        try
        {
            await _inner.StartAsync(cancellationToken);
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] StartAsync DONE");
        }
        catch (Exception ex)
        {
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] StartAsync CRASHED: {ex.GetType().Name}: {ex.Message}");
            FileLogger.LogException(ex, "SafePlugin.Start." + _pluginKey);
            _manager.MarkPluginCrashed(_pluginKey, ex);
            // A bare throw keeps the original stack and lets the caller's own error handling run
            // after the crash is recorded.
            throw;
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        FileLogger.Log("SafePlugin", $"[{_pluginKey}] StopAsync START");
        try
        {
            await _inner.StopAsync(cancellationToken);
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] StopAsync DONE");
        }
        catch (Exception ex)
        {
            // Stop errors are only logged, not marked as crashes, so the caller's stop sequence
            // continues.
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] StopAsync error (suppressed): {ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Dispose()
    {
        FileLogger.Log("SafePlugin", $"[{_pluginKey}] Dispose START");
        try
        {
            _inner.Dispose();
        }
        catch (Exception ex)
        {
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] Dispose error (suppressed): {ex.GetType().Name}: {ex.Message}");
        }
        FileLogger.Log("SafePlugin", $"[{_pluginKey}] Dispose DONE");
    }

    public async Task<PluginValidationResult> ValidateInstallAsync(CancellationToken ct)
    {
        // Plugins without the hook count as valid; exceptions from an implemented validation are
        // not caught here and reach the caller.
        if (_inner is IPluginLifecycle lc)
            return await lc.ValidateInstallAsync(ct);
        return PluginValidationResult.Success();
    }

    public async Task OnBeforeUninstallAsync(CancellationToken ct)
    {
        if (_inner is IPluginLifecycle lc)
        {
            try { await lc.OnBeforeUninstallAsync(ct); }
            catch (Exception ex)
            {
                FileLogger.Log("SafePlugin", $"[{_pluginKey}] OnBeforeUninstallAsync error (suppressed): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// On failure returns default!: null for Id and Manifest, and PluginState.Discovered (value 0)
    /// for State, so a crashing State getter reads as Discovered while the manager has been told it
    /// crashed.
    /// </summary>
    private T _safeGet<T>(Func<T> getter, string memberName)
    {
        try
        {
            return getter();
        }
        catch (Exception ex)
        {
            FileLogger.Log("SafePlugin", $"[{_pluginKey}] {memberName} getter CRASHED: {ex.GetType().Name}: {ex.Message}");
            _manager.MarkPluginCrashed(_pluginKey, ex);
            return default!;
        }
    }
}
