/*
 * Reads manifest.json through PluginManifestReader and checks two cases. A full manifest yields
 * its id, version, entry type, capability flags parsed from a comma-separated string, and matching
 * against targetApps. The same file rewritten without entryType must make the reader throw.
 */
using GardeTro.Plugins.Framework;
using Xunit;

namespace GardeTro.Tests.Plugins;

public class PluginManifestTests
{
    [Fact]
    public void Reader_ReadsAPackageManifest_AndRefusesOneWithoutEntryType()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "manifest.json"), """
            {"id":"demo.tool","name":"Demo","version":"1.2.0","entryType":"Demo.Plugin, Demo",
             "targetApps":["GardeTro.SimpleDiag"],"capabilities":"Navigation, PluginMenu"}
            """);

        var manifest = PluginManifestReader.ReadFromDirectory(dir);

        Assert.Equal(("demo.tool", "1.2.0", "Demo.Plugin, Demo"), (manifest.Id, manifest.Version, manifest.EntryType));
        Assert.Equal(PluginCapability.Navigation | PluginCapability.PluginMenu, manifest.Capabilities);
        Assert.True(manifest.SupportsApp("GardeTro.SimpleDiag"));
        Assert.False(manifest.SupportsApp("GardeTroTC"));

        // Overwrites the same file, so the second read sees a manifest lacking entryType; any
        // exception type satisfies the check.
        File.WriteAllText(Path.Combine(dir, "manifest.json"), """{"id":"demo.tool","name":"Demo","version":"1.2.0"}""");
        Assert.ThrowsAny<Exception>(() => PluginManifestReader.ReadFromDirectory(dir));
    }
}
