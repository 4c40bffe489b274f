  using Avalonia.Controls;
  using Avalonia.Media;
  using GardeTro.Comm;
  using GardeTro.Comm.Client;
  using System;
  using System.Collections.Generic;
  using System.Text;
  using GardeTro.Comm.Client.Data;

namespace GardeTro.SimpleDiag.Views;

public partial class MainWindow : Window
{
    #region private methods (MainWindow continued)

    /// <summary>フィールドを追加</summary>
    private static void AddField(string label, object? val, List<(string, string, Color?)> fields)
    {
        fields.Add((label, val?.ToString() ?? "--", null));
    }

    /// <summary>文字列値を取得</summary>
    private static string GetString(string key, Dictionary<string, string> raw)
    {
        // A missing key shows as "--", the same as a null value in AddField.
        return raw.TryGetValue(key, out var v) ? v : "--";
    }

    /// <summary>文字列値をフィールドに追加</summary>
    private static void AddString(string key, List<(string, string, Color?)> fields, Dictionary<string, string> raw)
    {
        fields.Add((key, GetString(key, raw), null));
    }

    /// <summary>整数値をフィールドに追加</summary>
    private static void AddInt(string label, int val, List<(string, string, Color?)> fields)
    {
        fields.Add((label, val.ToString(), null));
    }

    /// <summary>値をフィールドに追加</summary>
    private static void AddBool(string label, object? val, List<(string, string, Color?)> fields)
    {
        fields.Add((label, val?.ToString() ?? "--", null));
    }

    /// <summary>文字列値をフィールドに追加</summary>
    private static void AddFmt(string key, List<(string, string, Color?)> fields, Dictionary<string, string> raw)
    {
        fields.Add((key, GetString(key, raw), null));
    }

    /// <summary>CLI 設定値をフィールドに追加（ラベルを trim したものが CLI キー）</summary>
    private static void AddRawSetting(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields)
    {
        fields.Add((settingLabel, GetString(settingLabel.Trim(), cli.RawSettings), null));
    }

    // GetConfigFields の行追加（値）
    private static void AddF(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void AddT(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void ADd(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void ADr(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void AdFl(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void AdFi(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void AdMi(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void AdMt(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);
    private static void AdFsi(string label, object? val, List<(string, string, Color?)> fields) => AddField(label, val, fields);

    // GetConfigFields の行追加（CLI 設定値）
    private static void AddB(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void ADb(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdFb(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdMf(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdMb(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdRv(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdBv(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdOb(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdOv(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdFs(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);
    private static void AdFsb(string settingLabel, FlightCliConfig cli, List<(string, string, Color?)> fields) => AddRawSetting(settingLabel, cli, fields);

    /// <summary>長さ付きASCII文字列を読み取る</summary>
    internal static string ReadString(byte[] data, ref int offset)
    {
        if (offset >= data.Length) return "";
        // The length is a single byte, so a string holds at most 255 characters.
        var len = data[offset++];
        // A zero length, or a payload that would run past the end, yields "" with offset left just
        // past the length byte.
        if (len <= 0 || offset + len > data.Length) return "";
        var s = Encoding.ASCII.GetString(data, offset, len).Trim();
        // For example, length 3 then "AB " reads "AB" and moves offset on by 4 in all.
        offset += len;
        return s;
    }

    /// <summary>NUL終端ASCII文字列を読み取る</summary>
    internal static string ReadCString(byte[] data, ref int offset)
    {
        var start = offset;
        while (offset < data.Length && data[offset] != 0) offset++;
        var s = offset > start ? Encoding.ASCII.GetString(data, start, offset - start).Trim() : "";
        // Steps over the NUL terminator. With no terminator, offset ends one past data.Length, so
        // a later ReadString returns "" at once.
        offset++;
        return s;
    }

    #endregion

    #region 黑盒文件导入

    /// <summary>
    /// 导入一个黑盒日志文件（与 ImportBlackboxForConfigAsync 的单文件步骤相同）：按 SHA-256 去重，
    /// 解析统计，复制到该飞机的 bf_blackboxs 目录（&lt;短ID&gt;.&lt;格式&gt;），写入 client_data.db 并排入同步。
    /// 返回本地文件路径；文件不存在、同一飞机下已导入、无法解析或短于 30 s 时跳过，返回 null。
    /// </summary>
    internal static async Task<string?> ImportBlackboxFileAsync(string sourcePath, string fileName, string aircraftId, string? configId)
    {
        if (!File.Exists(sourcePath)) return null;

        // 检查是否已导入（Hash 去重，按飞机）
        var fileHash = ComputeSha256(sourcePath);
        using (var db = ClientDbHelper.CreateDb())
        {
            if (db != null && db.BlackBoxes.Any(b => b.AircraftId == aircraftId && b.FileHash == fileHash)) return null;
        }

        // 解析黑盒统计
        var analyzer = new BlackBoxAnalyzer();
        if (!await analyzer.LoadFileAsync(sourcePath)) return null;
        var stats = analyzer.Statistics;
        if (stats.Duration < 30) return null; // < 30s 跳过
        var summary = analyzer.Summary;

        var ext = Path.GetExtension(fileName)?.TrimStart('.').ToLowerInvariant() ?? "bbl";
        var record = new BlackBoxRecord
        {
            AircraftId = aircraftId,
            BfConfigId = configId,
            FileSizeBytes = new FileInfo(sourcePath).Length,
            FileHash = fileHash,
            FileFormat = ext switch { "csv" => "csv", "log" or "txt" => "log", _ => "bbl" },
            SampleRate = summary.SampleRate,
            HasGPS = summary.HasGPS || CheckFramesForGPS(analyzer.Frames),
            TotalDataPoints = analyzer.FrameCount,
            DurationMs = stats.Duration * 1000,
            MaxSpeed = stats.MaxSpeed * 3.6, // m/s -> km/h
            AvgSpeed = stats.AvgSpeed * 3.6,
            MaxG = stats.MaxG,
            AvgG = stats.AvgG,
            UploadedAt = DateTime.UtcNow
        };

        // 复制文件到本地缓存目录，再存入本地 DB
        var blackboxesDir = LocalUserContext.GetLocalBlackboxesDir(aircraftId);
        Directory.CreateDirectory(blackboxesDir);
        var localPath = Path.Combine(blackboxesDir, LocalUserContext.ToShortId(record.BlackBoxId) + "." + record.FileFormat);
        File.Copy(sourcePath, localPath, overwrite: false);
        using (var saveDb = ClientDbHelper.CreateDb())
        {
            if (saveDb != null)
            {
                saveDb.BlackBoxes.Add(record);
                await Task.Run(() => saveDb.SaveChanges());
            }
        }

        // 同步到服务器（独立重试队列）
        DataSyncService.FireSyncBlackbox(record.BlackBoxId);
        return localPath;
    }

    #endregion
}
