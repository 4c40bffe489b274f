/*
 * Tests PluginMarketService against the backend that BackendStandIn launches with a folder of
 * packages. MakePackage writes packages holding only a manifest. StartMarketAsync starts the
 * backend, loads ServiceConfigs and builds the service for GardeTro.SimpleDiag over a
 * PluginManager in a fresh temp folder. The tests cover category listing, category filtering and
 * installing an id the market lacks.
 */
using System.IO.Compression;
using GardeTro.Plugins.Framework;
using GardeTro.Plugins.Market;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace GardeTro.Tests.Plugins;

// In the sequential collection: the stand-in points the process-wide GARDETRO_SERVER at itself.
[Collection(TestUserData.Collection)]
public class PluginMarketTests
{
    /// <summary>Writes a plug-in package: a zip holding only the given manifest.json.</summary>
    internal static string MakePackage(string dir, string fileName, string manifestJson)
    {
        var path = Path.Combine(dir, fileName);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The writer is declared after the archive, so it is disposed first and flushes the
        // manifest into its entry before the zip itself is written out.
        using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
        writer.Write(manifestJson);
        return path;
    }

    private static async Task<PluginMarketService> StartMarketAsync(string packagesDir)
    {
        // As the program does it (004 MainWindow.InitializePluginsAsync), with GARDETRO_SERVER set by the stand-in.
        await BackendStandIn.StartAsync("--plugins", packagesDir);
        // Runs after StartAsync, which sets GARDETRO_SERVER only once the new server has answered,
        // so the configs are read with that address.
        ServiceConfigs.Load();
        var manager = new PluginManager(NullLogger<PluginManager>.Instance, Directory.CreateTempSubdirectory().FullName);
        return new PluginMarketService(NullLogger<PluginMarketService>.Instance, null, "GardeTro.SimpleDiag", null, manager);
    }

    [Fact]
    public async Task Market_ListsAPackageUnderItsCategory_AndFiltersByCategory()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        MakePackage(dir, "osd.zip", """
            {"id":"demo.osd","name":"OSD","version":"1.0.0","entryType":"Demo.Osd, Demo",
             "targetApps":["GardeTro.SimpleDiag"],"categories":["osd"],"official":true}
            """);
        // This package has a .nupkg name yet is counted in the unfiltered list below, so the
        // market lists that extension as well as .zip.
        MakePackage(dir, "tune.nupkg", """
            {"id":"demo.tune","name":"Tune","version":"2.0.0","entryType":"Demo.Tune, Demo",
             "targetApps":["GardeTro.SimpleDiag"],"categories":["tuning"]}
            """);
        var market = await StartMarketAsync(dir);

        var categories = await market.GetCategoriesAsync();
        var all = await market.GetMarketListAsync(null, null);
        var osd = await market.GetMarketListAsync("osd", null);

        // Both categories come back as osd then tuning, and the unfiltered list holds both
        // packages. The "osd" filter leaves only demo.osd, whose official flag and categories come
        // from its manifest.
        Assert.Equal(["osd", "tuning"], categories.Select(c => c.Key));
        Assert.Equal(2, all!.Count);
        var item = Assert.Single(osd!);
        Assert.Equal(("demo.osd", "1.0.0", true), (item.PluginId, item.Version, item.IsOfficial));
        Assert.Equal(["osd"], item.Categories);
    }

    [Fact]
    public async Task DownloadAndInstall_OfAnIdTheMarketDoesNotHave_ReturnsFalse()
    {
        var market = await StartMarketAsync(Directory.CreateTempSubdirectory().FullName);

        // The packages folder is empty, so the market has no entry for the id; the install reports
        // false instead of throwing.
        Assert.False(await market.DownloadAndInstallAsync("no.such.plugin", "1.0.0"));
    }
}
