namespace GardeTro.UI.Controls;

/// <summary>
/// Represents an entry in the navigation ExpanderMenu.
/// Can contain child items for nested expanders.
/// </summary>
public class NavMenuItem
{
    /// <summary>
    /// Id, Icon and Label default to an empty string, never null; Description is the only nullable
    /// text.
    /// </summary>
    public string Id { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// IsLeaf below is false for separators and for any item with children.
    /// </summary>
    public bool IsExpanded { get; set; }
    /// <summary>True if this is a separator/label row.</summary>
    public bool IsSeparator { get; set; }
    /// <summary>True if this is a leaf (clickable navigation) item.</summary>
    public bool IsLeaf => !IsSeparator && Children.Count == 0;
    /// <summary>Child items for nested expanders.</summary>
    public List<NavMenuItem> Children { get; set; } = [];
}
