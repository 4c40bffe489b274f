// STAND-IN for the vendor's update host (part of the backend stand-in, see Program.cs). Not the real
// service: it describes and serves the installer packages (*.exe, *.msi) lying in the folder given
// at start with --updates DIR. The folder is read on every request. A package's version comes from
// its file name (SimpleDiag-Setup-1.2.3.exe gives 1.2.3), its platform key from "win-arm64" /
// "win-x86" in the name (otherwise win-x64), its size and SHA-256 from the file, its publish date
// from the file's time and its release notes from a .txt of the same name, if there is one. Only the
// highest version is offered.
// Routes, in the shape UpdateService (004) reads:
//   GET /download/simplediag/update_version.json -> {version, downloadUrl, fileSize, sha256, releaseNotes,
//                                                    forceUpdate, publishDate, packages: {rid: {downloadUrl, fileSize, sha256}}}
//   GET /download/simplediag/{file}              -> the package file, or 404
using System.Security.Cryptography;
using System.Text.RegularExpressions;

public static class UpdateEndpoints
{
    private const string Folder = "/download/simplediag";

    public static void MapUpdates(this WebApplication app, string? updatesDir)
    {
        app.MapGet(Folder + "/update_version.json", (HttpRequest req) =>
        {
            var latest = Packages(updatesDir).GroupBy(p => p.Version).MaxBy(g => g.Key);
            if (latest == null) return Results.NotFound();

            var baseUrl = $"{req.Scheme}://{req.Host}{Folder}/";
            var files = latest.GroupBy(p => p.Rid).ToDictionary(g => g.Key, g => g.First().File);
            var packages = files.ToDictionary(f => f.Key, f =>
            {
                using var stream = File.OpenRead(f.Value);
                return new { downloadUrl = baseUrl + Uri.EscapeDataString(Path.GetFileName(f.Value)), fileSize = stream.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)) };
            });
            var mainRid = packages.ContainsKey("win-x64") ? "win-x64" : packages.Keys.First();
            var (main, mainFile) = (packages[mainRid], files[mainRid]);
            var notes = Path.ChangeExtension(mainFile, ".txt");
            return Results.Json(new
            {
                version = latest.Key.ToString(),
                main.downloadUrl,
                main.fileSize,
                main.sha256,
                releaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : "",
                forceUpdate = false,
                publishDate = File.GetLastWriteTime(mainFile).ToString("yyyy-MM-dd"),
                packages,
            });
        });

        app.MapGet(Folder + "/{file}", (string file) =>
        {
            var package = Packages(updatesDir).FirstOrDefault(p => Path.GetFileName(p.File) == file);
            return package == null ? Results.NotFound() : Results.File(package.File, "application/octet-stream", file);
        });
    }

    private sealed record Package(string File, Version Version, string Rid);

    private static IEnumerable<Package> Packages(string? dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) yield break;
        foreach (var file in Directory.EnumerateFiles(dir).Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)))
        {
            var name = Path.GetFileNameWithoutExtension(file);
            if (!Version.TryParse(Regex.Match(name, @"\d+(\.\d+){1,3}").Value, out var version)) continue;
            var rid = Regex.Match(name, "win-(x64|arm64|x86)", RegexOptions.IgnoreCase);
            yield return new Package(file, version, rid.Success ? rid.Value.ToLowerInvariant() : "win-x64");
        }
    }
}
