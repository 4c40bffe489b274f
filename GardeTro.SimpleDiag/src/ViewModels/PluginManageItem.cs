/*
 * A single row of the plugin management list. Only IsOperating raises PropertyChanged; the other
 * settable properties are plain auto-properties. The button state and labels are computed from
 * State and IsEnabled each time they are read.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using GardeTro.Comm.Client;
using GardeTro.Plugins.Framework;

namespace GardeTro.SimpleDiag.ViewModels;

/// <summary>插件管理列表项</summary>
public class PluginManageItem : ObservableObject
{
    private bool _isOperating;

    public string PluginKey { get; set; } = "";
    public string LocalGuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public PluginState State { get; set; }
    public string StateText { get; set; } = "";
    public string StateColor { get; set; } = "#888888";
    public bool IsEnabled { get; set; }
    public string InstallPath { get; set; } = "";

    public bool IsOperating
    {
        get => _isOperating;
        set => SetProperty(ref _isOperating, value);
    }

    /// <summary>
    /// Enabling is offered only when the plugin is not running and not already flagged enabled, so
    /// an enabled plugin that is stopped reports false.
    /// </summary>
    public bool CanEnable => State != PluginState.Running && !IsEnabled;
    public bool CanDisable => State == PluginState.Running;
    /// <summary>
    /// Running shows the disable label and amber colours; any other state shows the enable label
    /// and teal colours, with the border using the same colour at lower alpha.
    /// </summary>
    public string ToggleButtonText => State == PluginState.Running ? "⏸ 禁用" : "▶ 启用";
    public string ToggleButtonColor => State == PluginState.Running ? "#ffaa00" : "#00d4aa";
    public string ToggleButtonBorderColor => State == PluginState.Running ? "#ffaa0040" : "#00d4aa40";
}
