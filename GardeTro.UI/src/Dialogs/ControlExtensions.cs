using Avalonia.Controls;

namespace GardeTro.UI.Dialogs;

/// <summary>
/// 对话框内容构建用的链式布局扩展。
/// </summary>
public static class ControlExtensions
{
    /// <summary>设置 Grid.Column 并返回控件本身，便于在 Children 初始化器中使用。</summary>
    public static T WithGridColumn<T>(this T control, int column) where T : Control
    {
        Grid.SetColumn(control, column);
        return control;
    }
}
