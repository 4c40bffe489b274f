/*
 * Keeps client settings as indented JSON in sys_config.json under the current user data directory.
 * Load falls back to defaults when the file is missing, holds null or cannot be read, logging any
 * exception. Save writes a temporary file and then swaps it in, logging but swallowing failures.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GardeTro.Comm.Client;

public class SysConfig
{
    [JsonIgnore]
    public static string ConfigPath => Path.Combine(LocalUserContext.CurrentDataDir, "sys_config.json");

    public bool AutoReconnect { get; set; } = true;

    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static SysConfig Load()
    {
        try
        {
            var path = ConfigPath;
            if (!File.Exists(path)) return new SysConfig();
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<SysConfig>(json, s_jsonOptions) ?? new SysConfig();
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "SysConfig.Load");
            return new SysConfig();
        }
    }

    public void Save()
    {
        try
        {
            var path = ConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(this, s_jsonOptions);
            // Writing path.tmp first means the real file only ever gets complete content.
            // File.Replace swaps it over an existing file, and File.Move is used when there is
            // none.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
        catch (Exception ex)
        {
            FileLogger.LogException(ex, "SysConfig.Save");
        }
    }
}
