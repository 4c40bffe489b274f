/*
 * Loads a local blackbox file into the preview chart, submits a user rating for an aircraft, and
 * passes a saved flight-controller config to the main window for restore. Each handler finds the
 * hosting MainWindow through the visual tree, reports problems as toasts and returns early when
 * something it needs is absent. Rating decides whether to rate the drone type or the frame slug,
 * reads the current score, asks for a new one and stores the server's average.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GardeTro.Comm;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace GardeTro.SimpleDiag.Views;

/// <summary>我的机库页面</summary>
public partial class MyHangarPage : UserControl
{
    private async Task ShowBlackboxPreviewAsync(BlackBoxRecord bb)
    {
        EnsurePreviewPanel();
        var dir = LocalUserContext.GetLocalBlackboxesDir(bb.AircraftId);
        // The file name is ToShortId of the blackbox id plus the record's format as extension,
        // looked up in that aircraft's local blackbox directory.
        var fileName = LocalUserContext.ToShortId(bb.BlackBoxId) + "." + bb.FileFormat;
        var path = Path.Combine(dir, fileName);
        if (!File.Exists(path))
        {
            HideBlackboxPreview();
            this.FindAncestorOfType<MainWindow>()?.ShowToast($"黑盒文件不存在: {fileName}", "warning");
            return;
        }

        try
        {
            _bbPreviewTitle.Text = $"数据预览 — {Path.GetFileName(path)}";
            // A new analyzer is created for every preview. The chart only gets frames when
            // LoadFileAsync returns true; a false result and a thrown exception both hide the
            // preview and show an error toast.
            _bbPreviewAnalyzer = new BlackBoxAnalyzer();
            if (await _bbPreviewAnalyzer.LoadFileAsync(path))
            {
                _bbPreviewChart.SetFrames(_bbPreviewAnalyzer.Frames);
            }
            else
            {
                HideBlackboxPreview();
                this.FindAncestorOfType<MainWindow>()?.ShowToast("黑盒文件解析失败", "error");
            }
        }
        catch (Exception ex)
        {
            HideBlackboxPreview();
            this.FindAncestorOfType<MainWindow>()?.ShowToast($"加载黑盒数据失败: {ex.Message}", "error");
        }
    }

    private async void OnRateClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not AircraftRecord ac) return;
        var win = this.FindAncestorOfType<MainWindow>();
        if (win == null) return;

        // 飞机设计/自组 互斥 —— 按 DroneTypeId 判断评主体
        //   Guid.Empty / null / 空 → 自组飞机 → 自组评分
        //   其他 → 按机型评分
        bool customOrBuilt = string.IsNullOrEmpty(ac.DroneTypeId) || ac.DroneTypeId == Guid.Empty.ToString();
        var target = customOrBuilt ? ac.FrameNameSlug : ac.DroneTypeId;
        var kindLabel = customOrBuilt ? "机架" : "机型";
        if (string.IsNullOrEmpty(target))
        {
            win.ShowToast(customOrBuilt ? "该自组飞机未关联机架，请先关联" : "该飞机未关联机型，请先在「机型」标签中关联", "warning");
            return;
        }

        // 自组飞机评分前，校验机架 slug 必须在服务端机架词库中，
        //   提前拦截并给用户明确指引，避免空提交。
        if (customOrBuilt && !FrameNameCache.ContainsSlug(target))
        {
            win.ShowToast($"该机架「{target}」不在服务端机架词库中，无法评分\n请联系管理员在服务端添加该机架（cfg_frame_names），或在本地编辑中修改关联", "warning");
            return;
        }

        // 拉取当前评分作为默认值
        double current = 0;
        // If the fetch throws or no API client exists, current stays 0 and becomes the dialog
        // default; a thrown failure is only logged.
        try
        {
            var api = win.ApiClient;
            if (api != null)
            {
                current = customOrBuilt
                    ? await api.GetMyFrameNameRatingAsync(target!)
                    : await api.GetMyDroneTypeRatingAsync(target!);
            }
        }
        catch (Exception ex)
        {
            win.Log($"[评分] 拉取当前评分失败: {ex.Message}");
        }

        // 弹自定义输入对话框（带范围校验）
        int? score = await ShowScoreInputDialogAsync(
            win,
            $"为{kindLabel}评分",
            current,
            $"{kindLabel}评分 {(int)Math.Round(current)}",
            $"当前{kindLabel}评分：{current:F1}");
        // A null score returns without submitting. The dialog title rounds the current score (3.6
        // shows as 4), while the hint keeps one decimal (3.6).
        if (score == null) return;

        try
        {
            var api = win.ApiClient;
            // The client is read again here, and a null client stops before any rating is sent.
            if (api == null) { win.ShowToast("API 客户端未初始化", "error"); return; }

            var result = customOrBuilt
                ? await api.RateFrameNameAsync(target!, score.Value)
                : await api.RateDroneTypeAsync(target!, score.Value);
            if (result != null && result.Success)
            {
                // When the response has no Data, the submitted score is used as the average for
                // both the aircraft record and the toast.
                var avg = result.Data?.AverageScore ?? score.Value;
                if (customOrBuilt) ac.FrameNameScore = avg;
                else ac.DroneTypeScore = avg;
                // 评分成功后：强制刷新机架词库 + 列表刷新
                if (customOrBuilt)
                {
                    FrameNameCache.Invalidate();
                    // The refresh is not awaited, so the list refresh and toast run without
                    // waiting for the frame vocabulary to reload.
                    _ = FrameNameCache.RefreshAsync(api);
                }
                win.RefreshHangarList();
                win.ShowToast($"评分成功！当前平均分 {avg:F1}", "success");
                win.Log($"[{kindLabel}评分] {ac.DisplayName} → {avg:F1}");
            }
            else
                win.ShowToast($"评分失败: {result?.Message}", "error");
        }
        catch (Exception ex) { win.ShowToast($"评分异常: {ex.Message}", "error"); }
    }

    private async void OnRestoreClicked(object? sender, RoutedEventArgs e)
    {
        // The restore target is the window's selected aircraft, not one taken from the config
        // record.
        if (sender is Button btn && btn.DataContext is BfConfigRecord bf)
        {
            var win = this.FindAncestorOfType<MainWindow>();
            var ac = win?.SelectedAircraft;
            if (win == null || ac == null) return;
            await win.RestoreConfigToFcAsync(bf, ac);
        }
    }
}
