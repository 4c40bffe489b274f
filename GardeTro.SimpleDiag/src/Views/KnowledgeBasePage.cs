/*
 * Shows a fixed help text, rendered once by MarkdownTextBlock in the constructor; changing the
 * help means editing KnowledgeText.
 */
using Avalonia.Controls;
using GardeTro.UI.Controls;

namespace GardeTro.SimpleDiag.Views;

/// <summary>
/// 知识库页面：以 Markdown 显示使用说明。
/// </summary>
public class KnowledgeBasePage : UserControl
{
    private const string KnowledgeText =
        "# 知识库\n\n" +
        "## 连接飞控\n" +
        "- 在「连接」页选择串口和波特率，点击连接；标题栏的连接按钮也可连接/断开。\n" +
        "- 连接后自动读取固件、主板和接收机信息，并显示实时数据。\n\n" +
        "## 我的机库\n" +
        "- 连接飞控后可新增飞机或备份当前配置，右键飞机或配置可查看、编辑、恢复。\n\n" +
        "## 黑盒子\n" +
        "- 可打开本地日志、从飞控下载黑盒子数据，并导出 CSV。\n\n" +
        "## CLI写入\n" +
        "- 粘贴 CLI 命令后写入已连接的飞控。\n";

    public KnowledgeBasePage()
    {
        Content = new MarkdownTextBlock { Source = KnowledgeText };
    }
}
