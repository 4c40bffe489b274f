/*
 * No-op message bus: Publish discards every message, and Subscribe never stores the handler,
 * returning one shared disposable whose Dispose does nothing.
 */
namespace GardeTro.Plugins.Framework;

/// <summary>空操作 IMessageBus 实现，用于 Host 未注入服务时的回退。</summary>
public sealed class NullMessageBus : IMessageBus
{
    /// <summary>
    /// Single shared instance; the class holds no state.
    /// </summary>
    public static readonly NullMessageBus Instance = new();

    public void Publish<T>(T message) where T : class { }

    public IDisposable Subscribe<T>(Action<T> handler) where T : class =>
        NullDisposable.Instance;

    private sealed class NullDisposable : IDisposable
    {
        public static readonly NullDisposable Instance = new();
        public void Dispose() { }
    }
}
