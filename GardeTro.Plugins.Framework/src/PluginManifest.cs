namespace GardeTro.Plugins.Framework;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 插件元数据，即插件包中的 manifest.json。Keys are read case-insensitively (camelCase in the
/// file); Capabilities is a flag name list such as "Navigation, PluginMenu".
/// </summary>
public sealed class PluginManifest
{
    /// <summary>插件唯一 ID（即 PluginKey）。</summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string Version { get; set; } = "";

    public string? Author { get; set; }

    public string? Description { get; set; }

    /// <summary>入口类型，格式 "Namespace.Type, Assembly"。</summary>
    public string EntryType { get; set; } = "";

    /// <summary>支持的宿主应用 ID，如 "GardeTro.SimpleDiag"。</summary>
    public List<string> TargetApps { get; set; } = new();

    public PluginCapability Capabilities { get; set; }

    /// <summary>该插件是否声明支持指定宿主应用。</summary>
    public bool SupportsApp(string hostAppId) =>
        TargetApps.Contains(hostAppId, StringComparer.OrdinalIgnoreCase);
}

/// <summary>读取插件目录中的 manifest.json。</summary>
public static class PluginManifestReader
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Throws when the file is missing or unreadable, or when it names no Id or EntryType, since
    /// such a plugin can neither be registered nor loaded.
    /// </summary>
    public static PluginManifest ReadFromDirectory(string dir)
    {
        var json = File.ReadAllText(Path.Combine(dir, "manifest.json"));
        var manifest = JsonSerializer.Deserialize<PluginManifest>(json, Options)
            ?? throw new InvalidDataException("manifest.json is empty");
        if (string.IsNullOrWhiteSpace(manifest.Id))
            throw new InvalidDataException("manifest.json has no id");
        if (string.IsNullOrWhiteSpace(manifest.EntryType))
            throw new InvalidDataException($"manifest.json of {manifest.Id} has no entryType");
        return manifest;
    }
}
