/*
 * Shows a modal editor for one blackbox record's subjective and objective tags, 1–10 score, notes
 * and GPS flag, and writes the edited values back onto the record only when the dialog returns
 * true. ShowAsync keeps all editing state in local variables captured by event handlers. Tag
 * checkboxes fill two selection sets, the slider and the "暂不评分" checkbox keep the score label in
 * step, and the GPS button handler updates the detected flag. Tag lists load from the service API
 * once the dialog opens and fall back to built-in defaults on error or null data. GPS detection
 * finds the local log file and scans it as binary or text on a background thread.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using GardeTro.UI.Controls;
using GardeTro.UI.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GardeTro.SimpleDiag.Views;

/// <summary>黑盒子编辑弹窗（标签/评分/备注/GPS）</summary>
public static class EditBlackboxDialog
{
    /// <summary>
    /// Shared brushes used by CreateCard, CreateLabel, CreateLabelRow, CreateTextBox and the note
    /// box; the GPS widgets below build their own brushes.
    /// </summary>
    static readonly SolidColorBrush CardBg = new(Color.Parse("#161b22"));
    static readonly SolidColorBrush LabelFg = new(Color.Parse("#8b949e"));
    static readonly SolidColorBrush HintFg = new(Color.Parse("#484f58"));
    static readonly SolidColorBrush BoxBg = new(Color.Parse("#21262d"));
    static readonly SolidColorBrush BoxFg = new(Color.Parse("#e6edf3"));
    static readonly SolidColorBrush BoxBorder = new(Color.Parse("#30363d"));

    /// <summary>编辑黑盒子记录，返回是否修改</summary>
    public static async Task<bool> ShowAsync(BlackBoxRecord blackbox, Window owner)
    {
        // ---- 可变状态（在此方法作用域内） ----
        List<SubjectiveTagItem> allSubjective = new();
        WrapPanel subjectivePanel = new() { Orientation = Orientation.Horizontal };
        // Holds the tag items currently ticked. BuildTagCheckboxes fills it, and after
        // confirmation CollectTagCodes turns it into the saved JSON.
        HashSet<SubjectiveTagItem> selectedSubjective = new();

        List<ObjectiveTagItem> allObjective = new();
        WrapPanel objectivePanel = new() { Orientation = Orientation.Horizontal };
        HashSet<ObjectiveTagItem> selectedObjective = new();

        // Falls back to 5 unless the score is within 1..10. With null the lifted comparisons are
        // false, so the result is 5; 7 gives 7; 0 or 12 give 5.
        int initialScore = (blackbox.UserScore >= 1 && blackbox.UserScore <= 10) ? blackbox.UserScore.Value : 5;
        // Only null or 0 count as unrated, so an out-of-range score such as 12 shows an enabled
        // slider at 5.
        bool initialUnrated = blackbox.UserScore == null || blackbox.UserScore == 0;

        // GPS 区域
        TextBlock gpsStatusLabel = new()
        {
            Text = blackbox.HasGPS ? "✅ 已识别 GPS" : "⚠ 未识别 GPS",
            FontSize = 13,
            Foreground = blackbox.HasGPS
                ? new SolidColorBrush(Color.Parse("#3fb950"))
                : new SolidColorBrush(Color.Parse("#f0883e")),
            VerticalAlignment = VerticalAlignment.Center,
        };

        Button gpsRecheckBtn = new Button
        {
            Content = "重新检测",
            FontSize = 11,
            Padding = new Avalonia.Thickness(8, 3),
            Background = new SolidColorBrush(Color.Parse("#21262d")),
            Foreground = new SolidColorBrush(Color.Parse("#e6edf3")),
            BorderBrush = new SolidColorBrush(Color.Parse("#30363d")),
            CornerRadius = new Avalonia.CornerRadius(4)
        };

        // Child 0 is the status row; an optional child 1 holds the detail text that each detection
        // run replaces.
        StackPanel gpsCardContent = new StackPanel
        {
            Spacing = 8,
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { gpsStatusLabel, gpsRecheckBtn } } }
        };

        // Starts from the record's flag and is what gets saved back, so HasGPS stays unchanged
        // unless a detection run finishes.
        bool detectedGps = blackbox.HasGPS;
        string? gpsDetailText = null;

        // 重新检测按钮点击
        gpsRecheckBtn.Click += async (_, _) =>
        {
            // Disabled while a scan is pending, so repeated clicks cannot start overlapping scans.
            gpsRecheckBtn.IsEnabled = false;
            gpsRecheckBtn.Content = "检测中…";

            try
            {
                // A null path means the record lacks the IDs or format needed to locate the file.
                var filePath = GetBlackboxFilePath(blackbox);
                if (filePath == null || !System.IO.File.Exists(filePath))
                {
                    gpsDetailText = "文件不存在，无法检测";
                }
                else
                {
                    // The file read and scan run on the thread pool; the code after the await
                    // touches controls and relies on resuming on the UI context captured at the
                    // click.
                    var (found, detail) = await Task.Run(() => ScanBlackboxFileForGPS(filePath));
                    detectedGps = found;
                    gpsDetailText = detail;
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the scan itself, such as path building; the scan
                // reports its own read errors through the detail text.
                detectedGps = false;
                gpsDetailText = "检测失败: " + ex.Message;
            }

            // 更新 UI
            gpsStatusLabel.Text = detectedGps ? "✅ 已识别 GPS" : "⚠ 未识别 GPS";
            gpsStatusLabel.Foreground = detectedGps
                ? new SolidColorBrush(Color.Parse("#3fb950"))
                : new SolidColorBrush(Color.Parse("#f0883e"));

            // Removes the previous run's detail line so repeated checks don't stack messages.
            if (gpsCardContent.Children.Count > 1)
                gpsCardContent.Children.RemoveAt(1);

            if (!string.IsNullOrEmpty(gpsDetailText))
            {
                gpsCardContent.Children.Add(new TextBlock
                {
                    Text = gpsDetailText,
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.Parse("#8b949e")),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap
                });
            }

            gpsRecheckBtn.Content = "重新检测";
            gpsRecheckBtn.IsEnabled = true;
        };

        // 打开弹窗后自动后台检测 GPS
        if (!blackbox.HasGPS)
        {
            // Raising ClickEvent runs the same handler without a user click, only for records not
            // yet marked as having GPS. The handler runs up to its first await and then returns,
            // so building the dialog continues while the scan is pending.
            gpsRecheckBtn.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        }

        // ---- 构建 UI ----
        var scoreSlider = new Slider
        {
            Minimum = 1,
            Maximum = 10,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Value = initialScore,
            IsEnabled = !initialUnrated,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        var scoreValueLabel = new TextBlock
        {
            Text = initialUnrated ? "未评分" : $"⭐ {initialScore}",
            FontSize = 16,
            Foreground = BoxFg,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var unratedCb = new CheckBox { Content = "暂不评分", IsChecked = initialUnrated, Margin = new Avalonia.Thickness(0, 4, 0, 0) };

        // Only Value changes update the label; snapping to ticks plus rounding keeps the shown
        // score an integer.
        scoreSlider.PropertyChanged += (_, e) =>
        {
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty)
            {
                int val = (int)Math.Round(scoreSlider.Value);
                scoreValueLabel.Text = $"⭐ {val}";
            }
        };

        // Unticking restores the label from the slider value, which was kept while the slider was
        // disabled.
        unratedCb.IsCheckedChanged += (_, _) =>
        {
            bool isUnrated = unratedCb.IsChecked == true;
            scoreSlider.IsEnabled = !isUnrated;
            scoreValueLabel.Text = isUnrated ? "未评分" : $"⭐ {(int)Math.Round(scoreSlider.Value)}";
        };

        var scorePanel = new StackPanel
        {
            Spacing = 4,
            Children = { scoreValueLabel, scoreSlider, unratedCb }
        };

        var noteBox = new TextBox
        {
            PlaceholderText = "飞行体验、问题描述等...",
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Height = 80,
            Background = BoxBg,
            Foreground = BoxFg,
            BorderBrush = BoxBorder,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(10, 8),
            Text = blackbox.Notes ?? "",
        };

        // Cards appear in this order: subjective tags, objective tags, score, notes, GPS.
        var content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Spacing = 12,
                Margin = new Avalonia.Thickness(8),
                Children =
                {
                    CreateCard(CreateLabelRow("主观体验标签", "(可多选，从服务端预设选择)"), subjectivePanel),
                    CreateCard(CreateLabelRow("客观描述标签", "(可多选，从服务端预设选择)"), objectivePanel),
                    CreateCard(CreateLabelRow("用户评分", "(1-10 滑块)"), scorePanel),
                    CreateCard(CreateLabelRow("备注", "(选填)"), noteBox),
                    CreateCard(CreateLabelRow("GPS 状态", "(自动从文件检测)"), gpsCardContent),
                }
            }
        };

        // ---- 打开对话框 ----
        var dialog = StandardDetailDialog.Create("编辑黑盒子元数据", owner, "🎬", 520, 580)
            .WithConfirmText("保存")
            .WithContent(content);

        // Tag loading waits until the window is open. Both requests are started together and
        // awaited with WhenAll.
        dialog.Opened += async (_, _) =>
        {
            // Context menus are attached once the dialog is open, and only to the note box.
            AttachContextMenus(owner, noteBox);

            try
            {
                var apiClient = new ServiceApiClient("GardeTro.SimpleDiag", Comm.GetVersionText());
                var subjTask = apiClient.GetSubjectiveTagsCachedAsync();
                var objTask = apiClient.GetObjectiveTagsCachedAsync();
                await Task.WhenAll(subjTask, objTask);

                // Reading Result here doesn't block, because WhenAll has completed. A null
                // response or null Data falls back to the defaults.
                allSubjective = subjTask.Result?.Data ?? GetDefaultSubjectiveTags();
                BuildTagCheckboxes(subjectivePanel, allSubjective, blackbox.SubjectiveTagsJson, selectedSubjective);

                allObjective = objTask.Result?.Data ?? GetDefaultObjectiveTags();
                BuildTagCheckboxes(objectivePanel, allObjective, blackbox.ObjectiveTagsJson, selectedObjective);
            }
            catch
            {
                // WhenAll rethrows if either request fails, so one failure sends both panels to
                // the defaults. BuildTagCheckboxes clears each panel first.
                allSubjective = GetDefaultSubjectiveTags();
                BuildTagCheckboxes(subjectivePanel, allSubjective, blackbox.SubjectiveTagsJson, selectedSubjective);
                allObjective = GetDefaultObjectiveTags();
                BuildTagCheckboxes(objectivePanel, allObjective, blackbox.ObjectiveTagsJson, selectedObjective);
            }
        };

        // Only a true result triggers the write-back below; otherwise the record is left as it
        // was, including any new GPS result.
        bool result = await dialog.ShowAsync();

        // Write-back: tags become JSON code lists, or null when none are ticked. The score is null
        // when "暂不评分" is ticked, else the rounded slider value. Whitespace-only notes become null,
        // other notes are trimmed. HasGPS takes the last detection result.
        if (result)
        {
            // 收集标签码
            blackbox.SubjectiveTagsJson = CollectTagCodes(selectedSubjective);
            blackbox.ObjectiveTagsJson = CollectTagCodes(selectedObjective);

            // 收集评分
            blackbox.UserScore = unratedCb.IsChecked == true
                ? (int?)null
                : (int)Math.Round(scoreSlider.Value);

            // 收集备注
            blackbox.Notes = string.IsNullOrWhiteSpace(noteBox.Text) ? null : noteBox.Text.Trim();

            // GPS 更新
            blackbox.HasGPS = detectedGps;
        }

        // True means the record was overwritten and the caller should persist it.
        return result;
    }

    // ==== GPS 检测辅助 ====

    /// <summary>根据机型 ID 和黑盒子 ID 还原本地文件路径</summary>
    static string? GetBlackboxFilePath(BlackBoxRecord blackbox)
    {
        // All three fields are needed to build the name; if any is missing the caller reports the
        // file as absent.
        if (string.IsNullOrEmpty(blackbox.AircraftId) || string.IsNullOrEmpty(blackbox.BlackBoxId) || string.IsNullOrEmpty(blackbox.FileFormat)) return null;

        var dir = LocalUserContext.GetLocalBlackboxesDir(blackbox.AircraftId);
        var shortCode = LocalUserContext.ToShortId(blackbox.BlackBoxId);
        // The file name is the short ID plus the format with a dot added, so FileFormat "bbl"
        // gives "<shortId>.bbl" inside the aircraft's local blackbox folder.
        return System.IO.Path.Combine(dir, $"{shortCode}.{blackbox.FileFormat}");
    }

    /// <summary>扫描黑盒子文件判断是否有 GPS 数据</summary>
    static (bool detected, string? detail) ScanBlackboxFileForGPS(string filePath)
    {
        try
        {
            // Reads the whole file into memory; any I/O error is turned into a detail message
            // below.
            var bytes = System.IO.File.ReadAllBytes(filePath);
            var ext = System.IO.Path.GetExtension(filePath).ToLowerInvariant();

            // Treated as binary when more than 50 of the first 1000 bytes are control bytes other
            // than newline, CR or tab, or when the extension is ".bbl" (lower-cased, so ".BBL"
            // matches too). A plain CSV has none, so it goes to the text scanner.
            if (bytes.Take(1000).Count(b => b < 32 && b != '\n' && b != '\r' && b != '\t') > 50 || ext == ".bbl")
                return ScanBinaryForGPS(bytes);
            else
                return ScanTextForGPS(bytes);
        }
        catch (Exception ex)
        {
            // Read errors come back as a false result with a message instead of an exception.
            return (false, $"读取文件失败: {ex.Message}");
        }
    }

    static (bool, string?) ScanBinaryForGPS(byte[] bytes)
    {
        // Only the first 32768 bytes are decoded as ASCII, enough to search the header for GPS
        // field names.
        int scanLen = Math.Min(bytes.Length, 32768);
        string text = System.Text.Encoding.ASCII.GetString(bytes, 0, scanLen);
        if (text.Contains("GPS_speed") || text.Contains("GPS_coord") || text.Contains("GPS_altitude") || text.Contains("GPS_numSat"))
        {
            // Field names alone aren't enough; the file must be more than 256 bytes past the
            // scanned prefix. A 20000-byte file fails (20000 > 20256 is false), and any file of
            // 33024 bytes or less reports too few frames.
            if (bytes.Length > scanLen + 256)
                return (true, $"检测到 GPS 字段: {ExtractGpsFieldNames(text)}");
            return (false, "有GPS字段定义但数据帧不足");
        }

        return (false, "未检测到 GPS 字段");
    }

    static (bool, string?) ScanTextForGPS(byte[] bytes)
    {
        // Splitting on '\n' with trimming drops the '\r' of CRLF lines and all blank lines.
        string text = System.Text.Encoding.UTF8.GetString(bytes);
        string[] lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        int gpsCoordIdx = -1, gpsCoord1Idx = -1, gpsSpeedIdx = -1;
        // Looks for the column header in the first 20 non-empty lines. A line qualifies if it
        // starts with "GPS_coord[0]" (any case) or contains "GPS_coord" and no capital "I". The
        // first match is tokenized and the search stops there even if no exact token is found.
        foreach (var line in lines.Take(20))
        {
            if (line.StartsWith("GPS_coord[0]", StringComparison.OrdinalIgnoreCase) ||
                (line.Contains("GPS_coord") && !line.Contains("I")))
            {
                // Tokens must match exactly and case-sensitively; the header may be split on
                // commas, spaces or tabs.
                var fields = line.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < fields.Length; i++)
                {
                    string f = fields[i];
                    if (f == "GPS_coord[0]") gpsCoordIdx = i;
                    if (f == "GPS_coord[1]") gpsCoord1Idx = i;
                    if (f == "GPS_speed") gpsSpeedIdx = i;
                }
                break;
            }
        }

        // No usable column was found. The message tells apart GPS names appearing somewhere from
        // no GPS names at all.
        if (gpsCoordIdx < 0 && gpsCoord1Idx < 0 && gpsSpeedIdx < 0)
        {
            if (text.Contains("GPS_speed") || text.Contains("GPS_coord"))
                return (false, "有GPS字段但无法解析列索引");
            return (false, "未检测到 GPS 字段");
        }

        int checkedFrames = 0;
        int gpsDataFound = 0;

        // Data rows are read only after the first 20 lines, wherever the header was. Rows starting
        // with '#', 'H' or any letter are skipped; line[0] is safe because empty lines were
        // removed.
        foreach (var line in lines.Skip(20))
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#') || line.StartsWith('H') || char.IsLetter(line[0]))
                continue;

            checkedFrames++;
            // Values are split on commas only, and each column index is checked against the row
            // length before use.
            string[] vals = line.Split(',');
            bool hasGps = false;

            if (gpsCoordIdx >= 0 && gpsCoordIdx < vals.Length)
            {
                // A frame counts as GPS if latitude is nonzero, longitude is nonzero or speed is
                // positive; with the speed column at index 2, the row "0,0,5" counts.
                if (long.TryParse(vals[gpsCoordIdx].Trim(), out long lat) && lat != 0) hasGps = true;
            }
            if (gpsCoord1Idx >= 0 && gpsCoord1Idx < vals.Length)
            {
                if (long.TryParse(vals[gpsCoord1Idx].Trim(), out long lon) && lon != 0) hasGps = true;
            }
            if (gpsSpeedIdx >= 0 && gpsSpeedIdx < vals.Length)
            {
                if (int.TryParse(vals[gpsSpeedIdx].Trim(), out int spd) && spd > 0) hasGps = true;
            }

            if (hasGps) gpsDataFound++;
            // Stops early after 3 GPS frames or 500 checked frames, so a hit reports something
            // like "3/12 帧".
            if (gpsDataFound >= 3) break;
            if (checkedFrames >= 500) break;
        }

        if (gpsDataFound > 0)
            return (true, $"检测到 GPS 数据（{gpsDataFound}/{checkedFrames} 帧）");

        return (false, "有GPS字段但数据全为零");
    }

    /// <summary>
    /// Lists only the names present, in a fixed order, e.g. "GPS_speed, GPS_coord".
    /// </summary>
    static string ExtractGpsFieldNames(string headerText)
    {
        var fields = new List<string>();
        if (headerText.Contains("GPS_speed")) fields.Add("GPS_speed");
        if (headerText.Contains("GPS_coord")) fields.Add("GPS_coord");
        if (headerText.Contains("GPS_altitude")) fields.Add("GPS_altitude");
        if (headerText.Contains("GPS_numSat")) fields.Add("GPS_numSat");
        return string.Join(", ", fields);
    }

    // ==== UI 构建辅助 ====

    static TextBox CreateTextBox(string placeholder, bool isReadOnly = false, bool acceptsReturn = false)
    {
        // Text wraps only when multi-line input is accepted.
        return new TextBox
        {
            PlaceholderText = placeholder,
            IsReadOnly = isReadOnly,
            AcceptsReturn = acceptsReturn,
            TextWrapping = acceptsReturn ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap,
            Background = BoxBg,
            Foreground = BoxFg,
            BorderBrush = BoxBorder,
            CornerRadius = new Avalonia.CornerRadius(6),
            Padding = new Avalonia.Thickness(10, 8),
        };
    }

    static TextBlock CreateLabel(string text)
    {
        return new TextBlock { Text = text, FontSize = 13, Foreground = LabelFg };
    }

    /// <summary>
    /// The hint text is left out when empty.
    /// </summary>
    static StackPanel CreateLabelRow(string mainText, string hintText)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(CreateLabel(mainText));
        if (!string.IsNullOrEmpty(hintText))
            row.Children.Add(new TextBlock { Text = hintText, FontSize = 11, Foreground = HintFg, VerticalAlignment = VerticalAlignment.Bottom });
        return row;
    }

    /// <summary>
    /// The label may be a TextBlock, a StackPanel or a string; other types add no label row.
    /// </summary>
    static Border CreateCard(object labelContent, Control? content)
    {
        var col = new StackPanel { Spacing = 8 };
        if (labelContent is TextBlock tb)
            col.Children.Add(tb);
        else if (labelContent is StackPanel sp)
            col.Children.Add(sp);
        else if (labelContent is string s)
            col.Children.Add(CreateLabel(s));

        if (content != null) col.Children.Add(content);

        return new Border
        {
            Background = CardBg,
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(16),
            Child = col,
        };
    }

    // ==== 标签系统 ====

    static List<SubjectiveTagItem> GetDefaultSubjectiveTags() => new()
    {
        new() { CodeID = 1, DisplayName = "丝滑" },
        new() { CodeID = 2, DisplayName = "稳定" },
        new() { CodeID = 3, DisplayName = "灵敏" },
        new() { CodeID = 4, DisplayName = "安静" },
    };

    /// <summary>
    /// Used when the server gives no tags. Subjective and objective code IDs 1–4 overlap but are
    /// saved in separate fields.
    /// </summary>
    static List<ObjectiveTagItem> GetDefaultObjectiveTags() => new()
    {
        new() { CodeID = 1, DisplayName = "机身抖动" },
        new() { CodeID = 2, DisplayName = "视频果冻" },
        new() { CodeID = 3, DisplayName = "电机烫" },
        new() { CodeID = 4, DisplayName = "抽风" },
    };

    /// <summary>
    /// Parses a JSON byte array, e.g. "[1,3,3]" gives {1,3}. Blank, malformed or out-of-byte-range
    /// input gives an empty set.
    /// </summary>
    static HashSet<byte> ParseSavedCodeIds(string? json)
    {
        var result = new HashSet<byte>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            var list = System.Text.Json.JsonSerializer.Deserialize<List<byte>>(json);
            if (list != null) foreach (var id in list) result.Add(id);
        }
        catch { }
        return result;
    }

    /// <summary>
    /// Takes a non-generic selectedSet so one method serves both tag kinds and reaches the typed
    /// set through type tests. Saved IDs are ticked and pre-added to the set, so saving untouched
    /// keeps them; saved IDs missing from allTags are dropped on the next save.
    /// </summary>
    static void BuildTagCheckboxes(WrapPanel panel, System.Collections.IEnumerable allTags, string? savedJson, System.Collections.IEnumerable selectedSet)
    {
        panel.Children.Clear();
        var savedIds = ParseSavedCodeIds(savedJson);

        foreach (var item in allTags)
        {
            byte codeId;
            string displayName;

            if (item is SubjectiveTagItem subj) { codeId = subj.CodeID; displayName = subj.DisplayName; }
            else if (item is ObjectiveTagItem obj) { codeId = obj.CodeID; displayName = obj.DisplayName; }
            else continue;

            bool isSelected = savedIds.Contains(codeId);

            var cb = new CheckBox
            {
                Content = displayName,
                Tag = codeId,
                Margin = new Avalonia.Thickness(0, 2, 10, 2),
                IsChecked = isSelected,
            };

            if (isSelected)
            {
                if (selectedSet is HashSet<SubjectiveTagItem> ss && item is SubjectiveTagItem ssub) ss.Add(ssub);
                else if (selectedSet is HashSet<ObjectiveTagItem> os && item is ObjectiveTagItem oob) os.Add(oob);
            }

            // Keeps the selection set matching the checkbox state; each handler captures its own
            // loop item.
            cb.IsCheckedChanged += (_, _) =>
            {
                if (cb.IsChecked == true)
                {
                    if (selectedSet is HashSet<SubjectiveTagItem> ss && item is SubjectiveTagItem ssub) ss.Add(ssub);
                    else if (selectedSet is HashSet<ObjectiveTagItem> os && item is ObjectiveTagItem oob) os.Add(oob);
                }
                else
                {
                    if (selectedSet is HashSet<SubjectiveTagItem> ss && item is SubjectiveTagItem ssub) ss.Remove(ssub);
                    else if (selectedSet is HashSet<ObjectiveTagItem> os && item is ObjectiveTagItem oob) os.Remove(oob);
                }
            };

            panel.Children.Add(cb);
        }
    }

    /// <summary>
    /// Codes follow the set's enumeration order, e.g. items 1 and 3 give "[1,3]". An empty set
    /// gives null, not "[]".
    /// </summary>
    static string? CollectTagCodes(System.Collections.IEnumerable selectedSet)
    {
        var codes = new List<byte>();
        foreach (var item in selectedSet)
        {
            if (item is SubjectiveTagItem subj) codes.Add(subj.CodeID);
            else if (item is ObjectiveTagItem obj) codes.Add(obj.CodeID);
        }
        if (codes.Count == 0) return null;
        return System.Text.Json.JsonSerializer.Serialize(codes);
    }

    // ==== 右键菜单 ====

    static void AttachContextMenus(Window owner, params TextBox?[] editBoxes)
    {
        // Records the latest TextBox reported by focus events routed to the owner. The menu
        // commands act on that box, not on the box the menu is attached to, and do nothing while
        // none has been recorded.
        TextBox? lastFocused = null;
        owner.AddHandler(Avalonia.Input.InputElement.GotFocusEvent, (s, args) =>
        {
            if (args.Source is TextBox tb) lastFocused = tb;
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Null and read-only boxes get no menu.
        foreach (var tb in editBoxes.Where(x => x is not null && !x.IsReadOnly))
        {
            StandardContextMenu.Create()
                .AddItem("剪切 (Cut)", "✂️", (_, _) => CutText(lastFocused, owner))
                .AddItem("复制 (Copy)", "📋", (_, _) => CopyText(lastFocused, owner))
                .AddSeparator()
                .AddItem("全选 (Select All)", "📄", (_, _) => lastFocused?.SelectAll())
                .AttachTo(tb!);
        }
    }

    /// <summary>
    /// async void so a menu click can fire it without awaiting. Cut copies the selection, then
    /// removes that range: "abcdef" with selection 2..4 puts "cd" on the clipboard and leaves
    /// "abef" with the caret at 2.
    /// </summary>
    static async void CutText(TextBox? tb, Window owner)
    {
        if (tb == null) return;
        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        if (clipboard != null && !string.IsNullOrEmpty(tb.SelectedText))
        {
            await clipboard.SetTextAsync(tb.SelectedText);
            int pos = tb.SelectionStart;
            int len = tb.SelectionEnd - tb.SelectionStart;
            tb.Text = tb.Text?.Remove(Math.Max(0, pos), Math.Max(0, len));
            tb.SelectionStart = tb.SelectionEnd = Math.Max(0, pos);
        }
    }

    /// <summary>
    /// Copies only when a clipboard is available and the selection is non-empty; the text itself is
    /// left unchanged.
    /// </summary>
    static async void CopyText(TextBox? tb, Window owner)
    {
        if (tb == null) return;
        var clipboard = TopLevel.GetTopLevel(owner)?.Clipboard;
        if (clipboard != null && !string.IsNullOrEmpty(tb.SelectedText))
            await clipboard.SetTextAsync(tb.SelectedText);
    }
}
