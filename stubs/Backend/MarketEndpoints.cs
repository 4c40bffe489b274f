// STAND-IN for the vendor's plug-in market (part of the backend stand-in, see Program.cs). Not the
// real service: it lists the plug-in packages (*.zip, *.nupkg) lying in the folder given at start
// with --plugins DIR, and serves each one for download. The folder is read on every request, so a
// package dropped in is listed at once.
// Each package is described by its own manifest.json (at any depth in the archive): id, name,
// version, author, description, targetApps as the program reads them, plus two keys only the market
// reads: "categories" (a list of category keys, each shown under its own key) and "official"
// (true/false, default false). Download counts are kept in memory.
// Routes, all answering with the server envelope {success, message, data} except the download:
//   GET /api/plugin-market/categories                       -> [{key, displayName}]
//   GET /api/plugin-market/plugins?app=&category=&official= -> [{pluginId, name, version, ...}]
//   GET /api/plugin-market/plugins/{id}/download?version=   -> the package file, or 404
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;

public static class MarketEndpoints
{
    private sealed class Manifest
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string? Author { get; set; }
        public string? Description { get; set; }
        public List<string> TargetApps { get; set; } = new();
        public List<string> Categories { get; set; } = new();
        public bool Official { get; set; }
        public string File { get; set; } = "";
    }

    public static void MapMarket(this WebApplication app, string? pluginsDir)
    {
        var downloads = new ConcurrentDictionary<string, long>();
        var market = app.MapGroup("/api/plugin-market");

        market.MapGet("/categories", () => Ok(Packages(pluginsDir)
            .SelectMany(p => p.Categories).Distinct().Order()
            .Select(c => new { key = c, displayName = c })));

        market.MapGet("/plugins", (string? app, string? category, bool? official) => Ok(Packages(pluginsDir)
            .Where(p => app == null || p.TargetApps.Contains(app, StringComparer.OrdinalIgnoreCase))
            .Where(p => category == null || p.Categories.Contains(category))
            .Where(p => official == null || p.Official == official)
            .Select(p => new
            {
                pluginId = p.Id, name = p.Name, version = p.Version, author = p.Author ?? "",
                description = p.Description, downloadCount = downloads.GetValueOrDefault(p.Id),
                categories = p.Categories, isOfficial = p.Official,
            })));

        market.MapGet("/plugins/{id}/download", (string id, string? version) =>
        {
            var package = Packages(pluginsDir).FirstOrDefault(p => p.Id == id && (version == null || p.Version == version));
            if (package == null) return Results.NotFound();
            downloads.AddOrUpdate(id, 1, (_, n) => n + 1);
            return Results.File(package.File, "application/zip", Path.GetFileName(package.File));
        });
    }

    private static IResult Ok(object data) => Results.Ok(new { success = true, message = "", data });

    private static List<Manifest> Packages(string? dir)
    {
        var list = new List<Manifest>();
        if (dir == null || !Directory.Exists(dir)) return list;
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext is not (".zip" or ".nupkg")) continue;
            using var zip = ZipFile.OpenRead(file);
            var entry = zip.Entries.FirstOrDefault(e => e.Name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
            if (entry == null) continue;
            using var stream = entry.Open();
            var manifest = JsonSerializer.Deserialize<Manifest>(stream, JsonSerializerOptions.Web)!;
            manifest.File = file;
            list.Add(manifest);
        }
        return list;
    }
}
