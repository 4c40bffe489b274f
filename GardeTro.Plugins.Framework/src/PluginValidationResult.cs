/*
 * Carries the outcome of a plugin's install validation and, as an exception, a failure that rolls
 * the install back.
 */
namespace GardeTro.Plugins.Framework;

/// <summary>安装校验结果（<see cref="IPluginLifecycle.ValidateInstallAsync"/>）。</summary>
public sealed class PluginValidationResult
{
    public bool IsValid { get; init; }

    /// <summary>校验失败的原因，会显示给用户。</summary>
    public string? Message { get; init; }

    /// <summary>
    /// A success result leaves Message null.
    /// </summary>
    public static PluginValidationResult Success() => new() { IsValid = true };
}

/// <summary>安装校验失败，安装会被回滚。</summary>
public sealed class PluginInstallValidationException : Exception
{
    public PluginInstallValidationException(string message) : base(message) { }
}
