/*
 * Type-keyed in-process publish/subscribe contract; Subscribe returns a disposable handle.
 */
namespace GardeTro.Plugins.Framework;

/// <summary>进程内消息总线。插件间和跨插件事件通信。</summary>
public interface IMessageBus
{
    void Publish<T>(T message) where T : class;
    IDisposable Subscribe<T>(Action<T> handler) where T : class;
}
