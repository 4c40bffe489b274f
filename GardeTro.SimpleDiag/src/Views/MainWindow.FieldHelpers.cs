  /*
   * Turns values into display rows of (label, text, colour) with no colour set, showing "--" for a
   * null value or a missing key, and reads ASCII strings from a byte buffer. Each string reader
   * moves a caller-held offset forward, so successive calls walk through the buffer in order.
   */
  using Avalonia.Controls;
  using Avalonia.Media;
  using GardeTro.Comm;
  using GardeTro.Comm.Client;
  using System;
  using System.Collections.Generic;
  using System.Text;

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
        // The label may carry padding for display, but only its trimmed form is the lookup key;
        // for example "  rate" shows as-is and looks up "rate".
        fields.Add((settingLabel, GetString(settingLabel.Trim(), cli.RawSettings), null));
    }

    /// <summary>長さ付きASCII文字列を読み取る</summary>
    internal static string ReadString(byte[] data, ref int offset)
    {
        if (offset >= data.Length) return "";
        // The first byte is the length (0–255), and the offset moves past it even if the next
        // check fails.
        var len = data[offset++];
        // On a zero length or an overrun, the offset stays just past the length byte, so the
        // string bytes are not skipped.
        if (len <= 0 || offset + len > data.Length) return "";
        // Whitespace is trimmed after decoding, but the offset still advances by the full length;
        // three bytes "ab " give "ab" and move the offset by 3.
        var s = Encoding.ASCII.GetString(data, offset, len).Trim();
        offset += len;
        return s;
    }

    /// <summary>NUL終端ASCII文字列を読み取る</summary>
    internal static string ReadCString(byte[] data, ref int offset)
    {
        var start = offset;
        while (offset < data.Length && data[offset] != 0) offset++;
        var s = offset > start ? Encoding.ASCII.GetString(data, start, offset - start).Trim() : "";
        // This steps over the NUL terminator; when no terminator is found, the offset ends at
        // data.Length + 1.
        offset++;
        return s;
    }

    #endregion
}
