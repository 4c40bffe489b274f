namespace GardeTro.Plugins.Framework;

/// <summary>插件生命周期接口。</summary>
public interface IPlugin
{
    /// <summary>插件唯一 ID。</summary>
    string Id { get; }

    /// <summary>元数据。</summary>
    PluginManifest Manifest { get; }

    /// <summary>当前状态。</summary>
    PluginState State { get; }

    /// <summary>初始化。</summary>
    /// <returns>true=加载成功。false=加载失败。</returns>
    Task<bool> InitializeAsync(IPluginHost host, CancellationToken cancellationToken = default);

    /// <summary>启动。Initialized → Running。</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>停止。</summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>释放资源。</summary>
    void Dispose();
}
