namespace GardeTro.Plugins.Market;

/// <summary>插件市场服务配置。</summary>
public static class ServiceConfigs
{
    /// <summary>插件市场地址；<see cref="Load"/> 之前为 null。</summary>
    public static string? MarketUrl { get; private set; }

    /// <summary>
    /// Reads the market address: the vendor's server, or the one GARDETRO_SERVER names.
    /// </summary>
    public static void Load() =>
        MarketUrl = GardeTro.Comm.Client.ServiceApiRoutes.ServerBaseAddress + "/api/plugin-market";
}
