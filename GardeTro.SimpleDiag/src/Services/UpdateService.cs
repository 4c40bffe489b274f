/*
 * Fetches a JSON update manifest from the shared server, compares its version with the running
 * one, and streams the chosen package into a per-user update folder while raising progress and
 * status events. A caller typically calls CheckUpdateAsync, then IsNewVersion, then picks a
 * package with GetCurrentPlatformPackage, then DownloadAsync, then VerifySha256, and finally
 * RunInstaller. RunInstaller ends the process. The manifest maps onto UpdateVersionInfo, which can
 * list one PackageInfo per runtime identifier or use its own top-level fields instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using GardeTro.Comm.Client;

namespace GardeTro.SimpleDiag.Services;

public class UpdateService
{
    // The same host as ServiceApiClient, so GARDETRO_SERVER replaces it too.
    private static string UpdateVersionUrl => ServiceApiRoutes.ServerBaseAddress + "/download/simplediag/update_version.json";

    private readonly HttpClient _http;
    /// <summary>
    /// Exists only while DownloadAsync runs, so CancelDownload has an effect only during a
    /// download.
    /// </summary>
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Set before any bytes are transferred, so after a failed or cancelled download it still names
    /// the partial file.
    /// </summary>
    private string? _downloadedFilePath;

    private static readonly string DownloadDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GardeTro", "SimpleDiag", "update");

    /// <summary>
    /// Arguments are bytes written so far and the total size, where the total is -1 if the server
    /// sent no Content-Length.
    /// </summary>
    public event Action<long, long>? DownloadProgressChanged;
    public event Action<string>? StatusChanged;

    public UpdateService()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GardeTro-SimpleDiag-Update");
    }

    /// <summary>
    /// Any network or JSON error is logged and turns into null, so callers cannot tell "no
    /// manifest" apart from "server unreachable".
    /// </summary>
    public async Task<UpdateVersionInfo?> CheckUpdateAsync()
    {
        try
        {
            StatusChanged?.Invoke("正在检查更新...");
            var json = await _http.GetStringAsync(UpdateVersionUrl);
            var info = System.Text.Json.JsonSerializer.Deserialize<UpdateVersionInfo>(json);
            return info;
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "UpdateService.CheckUpdate");
            return null;
        }
    }

    /// <summary>
    /// An empty server version is never treated as newer; otherwise the server version must be
    /// strictly greater.
    /// </summary>
    public bool IsNewVersion(string serverVersion, string currentVersion)
    {
        if (string.IsNullOrEmpty(serverVersion)) return false;
        var cmp = CompareVersions(serverVersion, currentVersion);
        return cmp > 0;
    }

    public async Task<string?> DownloadAsync(string downloadUrl, string version)
    {
        _downloadCts = new CancellationTokenSource();
        var token = _downloadCts.Token;

        try
        {
            Directory.CreateDirectory(DownloadDir);

            // Only the last path segment is used, and AbsolutePath excludes the query string, so
            // ".../SimpleDiag_2.1_Setup.exe?t=1" saves as "SimpleDiag_2.1_Setup.exe"; a URL ending
            // in "/" falls back to the versioned name.
            var fileName = Path.GetFileName(new Uri(downloadUrl).AbsolutePath);
            if (string.IsNullOrEmpty(fileName))
                fileName = $"SimpleDiag_{version}_Setup.exe";

            _downloadedFilePath = Path.Combine(DownloadDir, fileName);

            StatusChanged?.Invoke("正在下载更新...");

            // ResponseHeadersRead lets the body be streamed in chunks instead of being buffered
            // whole in memory first.
            using var response = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();

            var totalBytes = response.Content.Headers.ContentLength ?? -1L;

            await using var contentStream = await response.Content.ReadAsStreamAsync(token);
            // FileMode.Create overwrites any earlier file of the same name.
            await using var fileStream = new FileStream(_downloadedFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            var buffer = new byte[8192];
            long totalRead = 0;
            int bytesRead;

            // Reads 8 KB at a time and reports progress after every chunk, so a 20 KB body fires
            // three progress events.
            while ((bytesRead = await contentStream.ReadAsync(buffer, token)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), token);
                totalRead += bytesRead;
                DownloadProgressChanged?.Invoke(totalRead, totalBytes);
            }

            StatusChanged?.Invoke("下载完成，正在校验...");
            return _downloadedFilePath;
        }
        catch (OperationCanceledException)
        {
            FileLogger.Log("UpdateService: 下载已取消");
            return null;
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "UpdateService.Download");
            return null;
        }
        finally
        {
            // Clearing the field makes any later CancelDownload call do nothing.
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
    }

    /// <summary>
    /// Returns false for a blank expected hash or any read error; the comparison ignores case, so
    /// an upper-case hex value in the manifest still matches.
    /// </summary>
    public static bool VerifySha256(string filePath, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(expectedSha256))
            return false;

        try
        {
            using var fileStream = File.OpenRead(filePath);
            var hash = SHA256.HashData(fileStream);
            var actualHash = Convert.ToHexString(hash).ToLowerInvariant();
            return string.Equals(actualHash, expectedSha256, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    public static void RunInstaller(string installerPath)
    {
        try
        {
            if (!File.Exists(installerPath))
            {
                FileLogger.Log($"RunInstaller: 安装程序不存在: {installerPath}");
                return;
            }

            // The flag is set before the installer is launched.
            App.IsInstallingUpdate = true;

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = "/NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                UseShellExecute = true
            };

            System.Diagnostics.Process.Start(psi);
            FileLogger.Log($"RunInstaller: 已启动安装程序（完整向导）{installerPath}");

            // 延迟退出，留出时间让安装程序启动
            Task.Delay(2000).ContinueWith(_ =>
            {
                System.Environment.Exit(0);
            });
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "UpdateService.RunInstaller");
            // If launching fails, the process still exits, with code 1.
            Environment.Exit(1);
        }
    }

    public void CancelDownload()
    {
        _downloadCts?.Cancel();
    }

    public string? DownloadedFilePath => _downloadedFilePath;

    /// <summary>
    /// Compares numeric parts one by one, with missing or non-numeric parts counted as 0. For
    /// example, "1.10" against "1.9" gives 10-9 = 1, and "1.2" against "1.2.0" gives 0. Only the
    /// sign of the result matters.
    /// </summary>
    private static int CompareVersions(string v1, string v2)
    {
        try
        {
            var parts1 = v1.Split('.', '-');
            var parts2 = v2.Split('.', '-');

            var maxLen = Math.Max(parts1.Length, parts2.Length);

            for (int i = 0; i < maxLen; i++)
            {
                var n1 = i < parts1.Length && int.TryParse(parts1[i], out var p1) ? p1 : 0;
                var n2 = i < parts2.Length && int.TryParse(parts2[i], out var p2) ? p2 : 0;

                if (n1 != n2) return n1 - n2;
            }

            return 0;
        }
        catch
        {
            return string.Compare(v1, v2, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Divides by 1024 until the value is under 1024 or the unit is GB. For example, 1536 gives
    /// "1.5 KB", and a negative size gives the unknown text.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes < 0) return "未知";
        string[] suffixes = ["B", "KB", "MB", "GB"];
        int i = 0;
        double len = bytes;
        while (len >= 1024 && i < suffixes.Length - 1)
        {
            len /= 1024;
            i++;
        }
        return $"{len:0.#} {suffixes[i]}";
    }
}

/// <summary>
/// Shape of the update manifest JSON; the property names come from the JsonPropertyName attributes.
/// </summary>
public class UpdateVersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("releaseNotes")]
    public string ReleaseNotes { get; set; } = "";

    [JsonPropertyName("forceUpdate")]
    public bool ForceUpdate { get; set; }

    [JsonPropertyName("publishDate")]
    public string PublishDate { get; set; } = "";

    /// <summary>
    /// 根据平台标识获取下载包。
    /// packages 字典的 key 为 runtime identifier，如 "win-x64"、"win-arm64"。
    /// 兼容旧格式：packages 为空时使用顶层 downloadUrl / sha256。
    /// </summary>
    public PackageInfo? GetCurrentPlatformPackage()
    {
        // A non-empty packages map takes precedence over the top-level download fields. Without a
        // match for this process's architecture, the first entry in the map is returned.
        if (Packages != null && Packages.Count > 0)
        {
            var runtimeId = GetCurrentRuntimeId();
            if (Packages.TryGetValue(runtimeId, out var pkg))
                return pkg;

            return Packages.Values.FirstOrDefault();
        }

        // 兼容旧格式：顶层字段
        if (!string.IsNullOrEmpty(DownloadUrl))
            return new PackageInfo { DownloadUrl = DownloadUrl, FileSize = FileSize, Sha256 = Sha256 };

        return null;
    }

    [JsonPropertyName("packages")]
    public Dictionary<string, PackageInfo>? Packages { get; set; }

    /// <summary>
    /// Any architecture besides X64, Arm64 and X86 is mapped to "win-x64".
    /// </summary>
    public static string GetCurrentRuntimeId()
    {
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "win-x64",
            Architecture.Arm64 => "win-arm64",
            Architecture.X86 => "win-x86",
            _ => "win-x64",
        };
    }
}

/// <summary>
/// A single downloadable package entry, with the same field names as the manifest's top-level
/// download fields.
/// </summary>
public class PackageInfo
{
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }
}
