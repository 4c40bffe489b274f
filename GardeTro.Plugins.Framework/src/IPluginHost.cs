using GardeTro.Comm.Client;
using Microsoft.Extensions.Logging;
namespace GardeTro.Plugins.Framework;

/// <summary>主程序向插件暴露的宿主服务接口。</summary>
public interface IPluginHost
{
    /// <summary>获取宿主提供的服务。</summary>
    T GetService<T>() where T : class;

    /// <summary>当前主程序的产品标识。</summary>
    string HostAppId { get; }

    /// <summary>当前主程序版本号。</summary>
    string HostAppVersion { get; }

    /// <summary>导航服务（Register/Unregister 菜单项）。</summary>
    INavigationRegistrar Navigation { get; }

    /// <summary>消息总线（发布/订阅跨插件事件）。</summary>
    IMessageBus MessageBus { get; }

    /// <summary>飞控服务（MSP 命令收发、连接管理）。宿主未提供时为 null。</summary>
    IFcService? Fc { get; }

    /// <summary>日志器。</summary>
    ILogger Logger { get; }

    /// <summary>
    /// 用户数据目录。本属性返回目录根，插件自行拼子目录。
    /// </summary>
    string UserDataDir { get; }

    /// <summary>
    /// 插件运行时的根目录。
    /// </summary>
    string PluginRuntimeDir { get; }

    /// <summary>插件本地标识。</summary>
    string LocalGuid { get; }
    
    /// <summary>当前插件的运行目录。</summary>
    string PluginDir { get; }
    
    /// <summary>当前插件的安装目录。</summary>
    string PluginInstallDir { get; }
    
    /// <summary>在主窗口嵌入区域显示插件 UI 控件。</summary>
    /// <param name="control">要显示的控件实例。</param>
    /// <param name="pageId">此页面的 ID。</param>
    void ShowPluginView(object control, string pageId);

    /// <summary>更新主窗口底部状态栏文本。</summary>
    void SetStatusText(string text);

    /// <summary>显示全局 Toast 通知。level: info/success/warning/error</summary>
    void ShowToast(string text, string level = "info");

    /// <summary>
    /// 主窗口对象，供插件创建模态弹窗使用。
    /// </summary>
    object MainWindow { get; }
}
