/*
 * Describes a plugin once it is loaded, and gives the per-user folder layout: install and runtime
 * folders under the user directory, each keyed by a plugin's local GUID, plus a registry database
 * file.
 */
namespace GardeTro.Plugins.Framework;

public sealed record LoadedPluginInfo
{
    public required string LocalGuid { get; init; }

    public required string PluginKey { get; init; }

    public required PluginManifest Manifest { get; init; }

    public required PluginState State { get; init; }

    public required string InstallPath { get; init; }

    /// <summary>
    /// Empty rather than null when no runtime path is given.
    /// </summary>
    public string RuntimePath { get; init; } = "";

    public bool IsEnabled { get; init; }

    public IPlugin? Instance { get; init; }

    public IReadOnlyList<NavItemInfo> NavEntries { get; init; } = Array.Empty<NavItemInfo>();

    public DateTime? LoadedAt { get; init; }

    public string? ErrorMessage { get; init; }
}

internal static class LocalPluginConfigs
{
    /// <summary>
    /// Recomputed on each read, so it follows the current UserDir.
    /// </summary>
    internal static string PluginsDir =>
        Path.Combine(Comm.Client.LocalUserContext.UserDir, "plugins");

    internal static string PluginsRuntime =>
        Path.Combine(Comm.Client.LocalUserContext.UserDir, "plugins_runtime");

    internal static string PluginsRegistryData =>
        Path.Combine(Comm.Client.LocalUserContext.UserDir, "data", "plugins_registry.db");

    /// <summary>
    /// For local GUID abc this gives UserDir/plugins/abc.
    /// </summary>
    internal static string GetPluginInstallPath(string localGuid) =>
        Path.Combine(PluginsDir, localGuid);

    internal static string GetPluginRuntimePath(string localGuid) =>
        Path.Combine(PluginsRuntime, localGuid);
}
