/*
 * Holds one MspCommunicator reference and turns each IFcService member into a one-line delegation.
 * Properties are read live on every access, methods return the communicator's own results and
 * tasks unchanged, and the event accessors attach handlers directly to the communicator's events.
 * Nothing is cached, checked or translated here, so connection state, timeouts and errors reach
 * plugins just as the communicator produces them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GardeTro.Comm.Client;
using GardeTro.Plugins.Framework;

namespace GardeTro.SimpleDiag.Helpers;

/// <summary>
/// 把主窗口的 MspCommunicator 作为 IFcService 提供给插件。Every call and event goes to the same
/// communicator the window uses, so plugins see the window's connection.
/// </summary>
public sealed class FcServiceAdapter : IFcService
{
    /// <summary>
    /// This is the only state, and it is readonly, so an adapter stays tied to the communicator it
    /// was built with.
    /// </summary>
    private readonly MspCommunicator _msp;

    public FcServiceAdapter(MspCommunicator msp)
    {
        _msp = msp;
    }

    /// <summary>
    /// These are evaluated on each read rather than copied, so a plugin sees connects, disconnects
    /// and baud changes as they happen.
    /// </summary>
    public bool IsConnected => _msp.IsConnected;
    public string? ConnectedPort => _msp.ConnectedPort;
    public int CurrentBaudRate => _msp.CurrentBaudRate;
    public MspVersion MspVersion => _msp.MspVersion;
    public bool GotApiVersion => _msp.GotApiVersion;

    public string[] GetAvailablePorts() => _msp.GetAvailablePorts();

    public Task<ConnectionResult> ConnectAutoAsync(string? preferredPort = null, int preferredBaudRate = 115200)
        => _msp.ConnectAutoAsync(preferredPort, preferredBaudRate);

    public bool Connect(string portName, int baudRate = 115200) => _msp.Connect(portName, baudRate);

    public void Disconnect() => _msp.Disconnect();

    public void SendMspCommand(byte function, byte[]? payload = null) => _msp.SendMspCommand(function, payload);

    public void SendMspV2Command(byte function, byte[]? payload = null) => _msp.SendMspV2Command(function, payload);

    /// <summary>
    /// The task is the communicator's own, so a timeout or failure surfaces to the plugin exactly
    /// as the communicator raises it.
    /// </summary>
    public Task<byte[]> RequestMspDataAsync(byte function, int timeoutMs = 3000) => _msp.RequestMspDataAsync(function, timeoutMs);

    public bool SendCliCommand(string command) => _msp.SendCliCommand(command);

    public void ForceExitCliMode() => _msp.ForceExitCliMode();

    /// <summary>
    /// The communicator's (sentCount, failedRemaining) is returned as (OkCount, FailCount).
    /// </summary>
    public async Task<(int OkCount, int FailCount)> WriteCliConfigAsync(
        IReadOnlyList<string> commands,
        bool save,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
        => await _msp.WriteCliConfigAsync(commands, save, progress, cancellationToken);

    /// <summary>
    /// Handlers land in the communicator's own invocation list, so removing one through this
    /// adapter or through the communicator itself has the same effect.
    /// </summary>
    public event EventHandler<MspMessage>? MessageReceived
    {
        add => _msp.MessageReceived += value;
        remove => _msp.MessageReceived -= value;
    }

    public event EventHandler<string>? ConnectionStateChanged
    {
        add => _msp.ConnectionStateChanged += value;
        remove => _msp.ConnectionStateChanged -= value;
    }

    public event EventHandler<string>? CliTextReceived
    {
        add => _msp.CliTextReceived += value;
        remove => _msp.CliTextReceived -= value;
    }

    public event EventHandler<string>? UnexpectedDisconnected
    {
        add => _msp.UnexpectedDisconnected += value;
        remove => _msp.UnexpectedDisconnected -= value;
    }

    public event EventHandler<string>? LogReceived
    {
        add => _msp.LogReceived += value;
        remove => _msp.LogReceived -= value;
    }

    public event EventHandler<int>? BaudRateDetected
    {
        add => _msp.BaudRateDetected += value;
        remove => _msp.BaudRateDetected -= value;
    }
}
