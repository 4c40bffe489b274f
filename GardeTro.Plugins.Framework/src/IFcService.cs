namespace GardeTro.Plugins.Framework;
using System.Threading.Tasks;
using GardeTro.Comm.Client;

/// <summary>MSP 飞控连接服务，提供事件驱动 API。</summary>
public interface IFcService
{
    bool IsConnected { get; }
    string? ConnectedPort { get; }
    int CurrentBaudRate { get; }
    MspVersion MspVersion { get; }
    bool GotApiVersion { get; }

    /// <summary>列出所有可用的串口名称。</summary>
    string[] GetAvailablePorts();

    /// <summary>
    /// 自动连接飞控，可指定优先使用的串口和波特率。
    /// </summary>
    Task<ConnectionResult> ConnectAutoAsync(string? preferredPort = null, int preferredBaudRate = 115200);

    /// <summary>连接飞控。返回 true=已连接, false=连接失败。</summary>
    bool Connect(string portName, int baudRate = 115200);

    /// <summary>断开飞控。</summary>
    void Disconnect();

    /// <summary>发送 MSP 命令（v1）。</summary>
    void SendMspCommand(byte function, byte[]? payload = null);

    /// <summary>
    /// 发送 MSPv2 命令。
    /// </summary>
    void SendMspV2Command(byte function, byte[]? payload = null);

    /// <summary>发送 MSP 请求并等待 Response。</summary>
    Task<byte[]> RequestMspDataAsync(byte function, int timeoutMs = 3000);

    /// <summary>发送 CLI 命令。</summary>
    bool SendCliCommand(string command);

    /// <summary>强制退出 CLI 模式。</summary>
    void ForceExitCliMode();

    /// <summary>
    /// 批量写入 CLI 配置命令，并收集每条命令的执行结果。
    /// </summary>
    /// <param name="commands">CLI 命令列表（不含尾部 \n）</param>
    /// <param name="save">写完后是否发 save</param>
    /// <param name="progress">写入进度回调</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>(OkCount, FailCount) 成功/失败数</returns>
    Task<(int OkCount, int FailCount)> WriteCliConfigAsync(
        IReadOnlyList<string> commands,
        bool save,
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 收到 MSP 消息时触发。
    /// </summary>
    event EventHandler<MspMessage>? MessageReceived;

    /// <summary>连接状态变化时触发。</summary>
    event EventHandler<string>? ConnectionStateChanged;

    /// <summary>收到 CLI 模式返回的文本数据。</summary>
    event EventHandler<string>? CliTextReceived;

    /// <summary>意外断开连接时触发。</summary>
    event EventHandler<string>? UnexpectedDisconnected;

    /// <summary>需要记录日志时触发。</summary>
    event EventHandler<string>? LogReceived;

    /// <summary>检测出波特率时触发。</summary>
    event EventHandler<int>? BaudRateDetected;
}
