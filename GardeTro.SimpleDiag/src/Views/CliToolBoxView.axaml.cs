/*
 * Gives the command-line tool box view a right-click menu of cut, copy, paste, select-all and
 * clear actions, all acting on its command text box.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using GardeTro.UI.Controls;

namespace GardeTro.SimpleDiag.Views;

public partial class CliToolBoxView : UserControl
{
    public CliToolBoxView()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because CliCommandTextBox is only assigned once the
        // markup is loaded.
        AttachContextMenu();
    }

    private void AttachContextMenu()
    {
        // Each handler ignores its sender and event arguments and acts on the text box directly.
        var menu = StandardContextMenu.Create()
            .AddItem("剪切 (Cut)", "✂️", (_, _) => CliCommandTextBox.Cut())
            .AddItem("复制 (Copy)", "📋", (_, _) => CliCommandTextBox.Copy())
            .AddItem("粘贴 (Paste)", "📌", (_, _) => CliCommandTextBox.Paste())
            .AddSeparator()
            .AddItem("全选 (Select All)", "📄", (_, _) => CliCommandTextBox.SelectAll())
            .AddItem("清空 (Clear)", "🧹", (_, _) => CliCommandTextBox.Text = "");

        menu.AttachTo(CliCommandTextBox);
    }
}
