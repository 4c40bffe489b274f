namespace GardeTro.Plugins.Framework;

/// <summary>可选生命周期钩子。</summary>
public interface IPluginLifecycle
{
    /// <summary>安装校验。</summary>
    Task<PluginValidationResult> ValidateInstallAsync(CancellationToken cancellationToken = default);

    /// <summary>卸载前清理回调。</summary>
    Task OnBeforeUninstallAsync(CancellationToken cancellationToken = default);
}
