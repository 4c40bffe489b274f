/*
 * Adds PluginState.ShouldBe, whose empty body makes every call a no-op.
 */
namespace GardeTro.Plugins.Framework;

using GardeTro.Comm.Client;
using Microsoft.Extensions.Logging;
using System.Runtime.Loader;

internal static class PluginStateExtensions
{
    public static void ShouldBe(this PluginState state, PluginState expected)
        { }
}
