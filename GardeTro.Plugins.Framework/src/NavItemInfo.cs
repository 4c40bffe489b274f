/*
 * Describes one navigation entry that a plugin contributes. All properties are init-only, and Id
 * and Label must be set when it is built, so an entry cannot change afterwards.
 */
namespace GardeTro.Plugins.Framework;

public sealed class NavItemInfo
{
    public required string Id { get; init; }

    public required string Label { get; init; }

    public NavArea Area { get; init; }

    public string? IconGlyph { get; init; }

    public string? ToolTip { get; init; }

    public string? ViewType { get; init; }

    public string? ViewArgs { get; init; }

    public int Order { get; init; }

    public bool IsPinned { get; init; }

    /// <summary>
    /// Defaults to the Navigation capability unless the initializer sets another.
    /// </summary>
    public PluginCapability RequiredCapability { get; init; } = PluginCapability.Navigation;

    public string? ParentId { get; init; }

    public string? CommandId { get; init; }

    public string? ClickHandlerType { get; init; }

    public Action<IPluginHost>? ClickAction { get; init; }
}
