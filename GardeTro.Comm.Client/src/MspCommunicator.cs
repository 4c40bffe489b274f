/*
 * Runs the MSP protocol over a serial port to a Betaflight flight controller: it opens a port,
 * confirms the link by repeating MSP_API_VERSION requests until a matching response is parsed, and
 * builds MSP v1 and v2 request frames. Incoming bytes arrive in the DataReceived handler, are
 * appended to a shared buffer and go through a byte-by-byte state machine that raises
 * MessageReceived for each frame whose checksum matches. The volatile CLI flag is shared between
 * the send paths and the parser: while it is set, MSP sends are skipped and printable bytes become
 * text lines raised through CliTextReceived. IO failures on reads, writes and port errors all go
 * to HandleUnexpectedDisconnect, which tears down through ForceDisconnect and then raises
 * UnexpectedDisconnected. A port must be opened with ConnectAutoAsync or Connect before any send
 * method does anything.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GardeTro.Comm.Client
{
    /// <summary>
    /// MSP 通信器 - 处理与 Betaflight 飞控的 MSP 协议通信
    /// </summary>
    public class MspCommunicator
    {
        // MSP 命令定义
        public const byte MSP_API_VERSION = 1;
        public const byte MSP_FC_VARIANT = 2;
        public const byte MSP_FC_VERSION = 3;
        public const byte MSP_BOARD_INFO = 4;
        public const byte MSP_BUILD_INFO = 5;
        public const byte MSP_NAME = 10;
        public const byte MSP_UID = 160;
        public const byte MSP_IDENT = 100;
        public const byte MSP_STATUS = 101;
        public const byte MSP_STATUS_EX = 150;       // MSP_STATUS_EX: Flight Control + Arming Flags + Profile
        public const byte MSP_RAW_IMU = 102;
        public const byte MSP_MOTOR = 104;           // MSP_MOTOR: 8x uint16 (LE) motor outputs
        public const byte MSP_ANALOG = 110;
        public const byte MSP_ATTITUDE = 108;
        public const byte MSP_RC = 105;
        public const byte MSP_RX_CONFIG = 44;        // MSP_RX_CONFIG: serial_rx_provider, max_check, midrc, spektrum_sat_bind, rx_min_usec, rx_max_usec
        public const byte MSP_DATAFLASH_SUMMARY = 70;
        public const byte MSP_DATAFLASH_READ = 71;
        public const byte MSP_DATAFLASH_ERASE = 72;
        /// <summary>
        /// A 16-bit MSPv2 code, so it goes through SendMspV2Command.
        /// </summary>
        public const ushort MSP2_GET_TEXT = 0x3006;
        public const byte MSP_OSD = 216;

        // MSP 波特率列表
        public static readonly int[] MSP_BAUD_RATES = { 115200, 57600, 38400, 230400, 250000, 9600 };

        /// <summary>
        /// Replaced on every connect attempt and set to null by ForceDisconnect, so every send path
        /// first checks for null and IsOpen.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// ConnectAutoAsync sets this only after a real API version reply, while Connect sets it
        /// right after Open. HandleUnexpectedDisconnect does nothing while it is false.
        /// </summary>
        private bool _isConnected;
        private int _currentBaudRate;
        /// <summary>
        /// ConnectAutoAsync copies this into its result. The constructor starts it at MSP_V1.
        /// </summary>
        private MspVersion _mspVersion;

        // MSP 协议状态机
        private MspState _state;
        /// <summary>
        /// Holds one byte for v1 (0 to 255) or two little-endian bytes for v2 (0 to 65535).
        /// </summary>
        private int _payloadSize;
        private int _messageCode;
        /// <summary>
        /// 0 for a '&lt;' frame (towards the controller, such as our own echo) and 1 for a '&gt;'
        /// frame (a reply from the controller).
        /// </summary>
        private byte _messageDirection;
        /// <summary>
        /// A running checksum for the frame being parsed. It is an XOR of the size, code and
        /// payload bytes for v1, and Crc8DvbS2 over the flag, code, size and payload bytes for v2.
        /// </summary>
        private byte _crc;
        private byte _crcReceived;
        /// <summary>
        /// Written by the parser when a valid '&gt;' API version frame arrives and polled by
        /// TryConnectAsync. It is reset before each probe so a reply from an earlier attempt is not
        /// counted.
        /// </summary>
        private bool _gotApiVersion;
        /// <summary>
        /// Picked in the Header1 state from the byte after '$' ('M' or 'X'). The Code and Payload
        /// states read it to choose the layout and the checksum.
        /// </summary>
        private bool _isV2;
        /// <summary>
        /// Counts how many of the two v2 code bytes have been read. The Flag state resets it to 0,
        /// and the second byte moves the parser on to SizeLo.
        /// </summary>
        private int _v2CodeBytes;

        // CLI 模式标志：进入 CLI 后不再解析 MSP，所有数据按文本处理
        private volatile bool _isInCliMode;
        /// <summary>
        /// Guards against HandleUnexpectedDisconnect running again inside itself. The method clears
        /// it again in its finally block.
        /// </summary>
        private bool _isHandlingDisconnect;

        public event EventHandler<string> LogReceived;
        /// <summary>
        /// Raised for every frame that passes the checksum, in both directions, so handlers must
        /// filter on Direction themselves, as RequestMspDataAsync does.
        /// </summary>
        public event EventHandler<MspMessage> MessageReceived;
        /// <summary>
        /// Carries a readable status text, not a state value. It fires for each probe attempt, for
        /// each connect and for Disconnect.
        /// </summary>
        public event EventHandler<string> ConnectionStateChanged;
        public event EventHandler<int> BaudRateDetected;
        public event EventHandler<string> CliTextReceived;
        /// <summary>
        /// Raised only after ForceDisconnect has run, so handlers already see IsConnected as false.
        /// </summary>
        public event EventHandler<string> UnexpectedDisconnected;

        public bool IsConnected => _isConnected;
        public int CurrentBaudRate => _currentBaudRate;
        public MspVersion MspVersion => _mspVersion;
        public bool GotApiVersion => _gotApiVersion;
        /// <summary>已连接的串口名；未连接时为 null</summary>
        public string? ConnectedPort => _isConnected ? _serialPort?.PortName : null;
        /// <summary>
        /// Uses UTC. It is set when a connection succeeds and on every received chunk, and stays at
        /// DateTime.MinValue until then.
        /// </summary>
        public DateTime LastActivityTime { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Bytes received but not yet used by ProcessReceiveBuffer. The parser removes bytes from
        /// the front, and any part of a frame that is still incomplete stays here until the next
        /// DataReceived.
        /// </summary>
        private readonly List<byte> _receiveBuffer = new List<byte>();
        /// <summary>
        /// Collects the payload of the frame being parsed. It is cleared when a frame starts and
        /// again after the checksum byte.
        /// </summary>
        private readonly List<byte> _payload = new List<byte>();
        /// <summary>
        /// Holds the part of a CLI text line received so far. A CR or LF byte, FlushCliLineBuffer
        /// or ForceExitCliMode sends its trimmed text out and clears it.
        /// </summary>
        private readonly StringBuilder _cliLineBuffer = new StringBuilder();

        public MspCommunicator()
        {
            _mspVersion = MspVersion.MSP_V1;
            _isConnected = false;
            _gotApiVersion = false;
        }

        /// <summary>获取所有可用串口</summary>
        public string[] GetAvailablePorts()
        {
            // Only lists the names the OS reports. It does not check whether a flight controller
            // is attached.
            return SerialPort.GetPortNames();
        }

        /// <summary>自动检测飞控连接（串口 + 波特率）</summary>
        public async Task<ConnectionResult> ConnectAutoAsync(string? preferredPort = null, int preferredBaudRate = 115200)
        {
            // Success stays false unless a probe succeeds. Every failure path returns with only
            // ErrorMessage filled in.
            var result = new ConnectionResult();

            try
            {
                var ports = GetAvailablePorts();
                // With no ports at all, the method returns before any probing or events.
                if (ports.Length == 0)
                {
                    result.ErrorMessage = "未找到可用串口";
                    return result;
                }

                // 优先尝试首选端口
                string[] portsToTry = preferredPort != null && ports.Contains(preferredPort)
                    ? new[] { preferredPort }.Concat(ports.Where(p => p != preferredPort)).ToArray()
                    : ports;

                // 优先尝试首选波特率
                int[] baudRatesToTry = preferredBaudRate > 0
                    ? new[] { preferredBaudRate }.Concat(MSP_BAUD_RATES.Where(b => b != preferredBaudRate)).ToArray()
                    : MSP_BAUD_RATES;

                // Tries every baud rate on one port before moving to the next port. For example,
                // ports {COM1, COM3} with preferred COM3 and preferred 115200 are tried as COM3 at
                // 115200, 57600, 38400, 230400, 250000 and 9600, then COM1 in the same order. A
                // preferred rate not in the list, such as 19200, is tried first and then all six.
                // A rate of 0 or less uses the list unchanged.
                foreach (var port in portsToTry)
                {
                    foreach (var baudRate in baudRatesToTry)
                    {
                        ConnectionStateChanged?.Invoke(this, $"尝试 {port} @ {baudRate}...");

                        // A silent port can take about 10.2 seconds per pair (a 200 ms settle plus
                        // a 10 s wait), so a full scan of two ports takes around two minutes.
                        if (await TryConnectAsync(port, baudRate))
                        {
                            result.Success = true;
                            result.Port = port;
                            // Reads the field TryConnectAsync just set, which equals the baudRate
                            // being tried.
                            result.BaudRate = _currentBaudRate;
                            result.Version = _mspVersion;
                            BaudRateDetected?.Invoke(this, _currentBaudRate);
                            return result;
                        }

                        // 失败后断开尝试下一个波特率
                        ForceDisconnect();
                    }
                }

                // Reached only after every port and baud pair has failed. Each failed pair has
                // already been closed with ForceDisconnect.
                result.ErrorMessage = "无法连接到飞控，请检查连接和波特率设置";
                return result;
            }
            catch (Exception ex)
            {
                // TryConnectAsync catches its own errors, so this mainly covers GetPortNames or
                // exceptions thrown by event handlers.
                result.ErrorMessage = ex.Message;
                return result;
            }
        }

        /// <summary>尝试连接指定串口和波特率（检测 MSP API Version 响应）</summary>
        private async Task<bool> TryConnectAsync(string portName, int baudRate)
        {
            try
            {
                // Clean up any existing port first
                ForceDisconnect();
                // Reset after ForceDisconnect and before the port opens, so only a reply parsed in
                // this attempt can set it.
                _gotApiVersion = false;

                LogReceived?.Invoke(this, $"[尝试] 打开 {portName} @ {baudRate}...");

                // Fixed at 8 data bits, no parity and one stop bit, with 1000 ms read and write
                // timeouts.
                _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000
                };
                // The handlers are attached before Open so the parser sees the first reply. The
                // parser is what sets _gotApiVersion.
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.ErrorReceived += SerialPort_ErrorReceived;
                _serialPort.Open();

                LogReceived?.Invoke(this, $"[尝试] 串口已打开，等待稳定...");

                // Starts the parser at frame start for this port.
                _receiveBuffer.Clear();
                _payload.Clear();
                _state = MspState.Idle;

                // 等待端口稳定
                await Task.Delay(200);
                try
                {
                    // Errors from flushing the base stream are ignored on purpose.
                    _serialPort.BaseStream.Flush();
                }
                catch
                {
                    // Ignore flush errors on some platforms
                }

                // 丢弃端口中可能残留的数据
                if (_serialPort.BytesToRead > 0)
                {
                    // Reads and drops whatever the port still holds after the settle delay.
                    _serialPort.ReadExisting();
                }
                // Also drops any bytes the DataReceived handler already moved into the parse
                // buffer during the 200 ms delay.
                _receiveBuffer.Clear();

                LogReceived?.Invoke(this, $"[尝试] 发送 MSP_API_VERSION (命令码={MSP_API_VERSION})...");
                // The first probe. The loop below sends it again about every 500 ms until a reply
                // arrives or the wait ends.
                SendMspCommand(MSP_API_VERSION);

                // 等待响应，最长 10 秒
                int startTime = Environment.TickCount;
                // Waits at most 10000 ms, measured with Environment.TickCount, checking the flag
                // every 50 ms.
                while (Environment.TickCount - startTime < 10000)
                {
                    await Task.Delay(50);

                    // Becomes true only once the parser has checked a '>' frame with code 1
                    // (MSP_API_VERSION). Our own '<' echo does not count.
                    if (_gotApiVersion)
                    {
                        _isConnected = true;
                        _currentBaudRate = baudRate;
                        LastActivityTime = DateTime.UtcNow;

                        LogReceived?.Invoke(this, $"[成功] 已连接 {portName} @ {baudRate}");
                        ConnectionStateChanged?.Invoke(this, $"已连接 {portName} @ {baudRate}");
                        return true;
                    }

                    // 每 500ms 重发一次请求
                    if ((Environment.TickCount - startTime) % 500 < 60)
                    {
                        // Resends whenever the elapsed time modulo 500 is under 60. With 50 ms
                        // polling that is usually once per 500 ms, for example at 510 ms (10) but
                        // not at 560 ms (60). Delay jitter can give two sends in a window or none.
                        SendMspCommand(MSP_API_VERSION);
                    }
                }

                // The port is left open here. ConnectAutoAsync closes it with ForceDisconnect
                // before trying the next pair.
                LogReceived?.Invoke(this, $"[失败] {portName} @ {baudRate} 无响应");
                return false;
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke(this, $"[错误] {portName} @ {baudRate}: {ex.Message}");
                return false;
            }
        }

        /// <summary>手动连接指定串口和波特率</summary>
        public bool Connect(string portName, int baudRate = 115200)
        {
            // Opens the port without any MSP exchange, so IsConnected becomes true as soon as Open
            // succeeds, even if no controller answers.
            try
            {
                // Closes any open port and raises the "disconnected" status even if nothing was
                // connected.
                Disconnect();

                _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
                {
                    ReadTimeout = 1000,
                    WriteTimeout = 1000
                };
                _serialPort.DataReceived += SerialPort_DataReceived;
                _serialPort.ErrorReceived += SerialPort_ErrorReceived;
                _serialPort.Open();

                // GotApiVersion is not touched on this path.
                _isConnected = true;
                _currentBaudRate = baudRate;
                LastActivityTime = DateTime.UtcNow;
                ConnectionStateChanged?.Invoke(this, $"已连接到 {portName} @ {baudRate}");
                return true;
            }
            catch (Exception ex)
            {
                // Any Open failure, such as a port in use or a bad name, is reported through
                // ConnectionStateChanged, and the method returns false.
                ConnectionStateChanged?.Invoke(this, $"连接失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>断开连接</summary>
        public void Disconnect()
        {
            // The status event is raised after teardown, unlike ForceDisconnect, which raises
            // nothing.
            ForceDisconnect();
            ConnectionStateChanged?.Invoke(this, "已断开连接");
        }

        /// <summary>强制断开连接</summary>
        public void ForceDisconnect()
        {
            // Safe to call when nothing is open. ConnectAutoAsync and TryConnectAsync call it
            // between attempts.
            try
            {
                if (_serialPort != null)
                {
                    // Unsubscribing first stops the parser from being fed by this port once it is
                    // closing.
                    _serialPort.DataReceived -= SerialPort_DataReceived;
                    _serialPort.ErrorReceived -= SerialPort_ErrorReceived;
                    if (_serialPort.IsOpen)
                    {
                        _serialPort.Close();
                    }
                    _serialPort.Dispose();
                    // Setting the field to null makes every send method and the receive handler
                    // return early.
                    _serialPort = null;
                }
            }
            catch { }
            finally
            {
                // The finally block resets all state even if Close or Dispose throws, and it
                // leaves CLI mode.
                _isConnected = false;
                _isInCliMode = false;
                _receiveBuffer.Clear();
                _payload.Clear();
                _cliLineBuffer.Clear();
                // A later connection starts parsing at a frame start instead of in the middle of a
                // frame from this one.
                _state = MspState.Idle;
            }
        }

        /// <summary>发送 MSP 命令</summary>
        public void SendMspCommand(byte function, byte[] payload = null)
        {
            // Skips the send and logs it instead of throwing when no port is open.
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                LogReceived?.Invoke(this, $"[发送跳过] 串口未打开 (serialPort={_serialPort != null}, isOpen={_serialPort?.IsOpen}) cmd={function}");
                return;
            }

            // In CLI mode the controller treats input as text, so MSP frames are not sent. Callers
            // waiting for a reply, such as RequestMspDataAsync, then only time out.
            if (_isInCliMode)
            {
                LogReceived?.Invoke(this, $"[发送跳过] 当前处于 CLI 模式，无法发送 MSP cmd={function}");
                return;
            }

            // A null payload becomes empty, which sends a request with size 0.
            payload ??= Array.Empty<byte>();
            int size = payload.Length;

            try
            {
                // Betaflight MSP v1 帧格式:
                // $ M < [SIZE] [CMD] [PAYLOAD...] [CHECKSUM]
                // Checksum = SIZE ^ CMD ^ payload[0] ^ payload[1] ^ ... ^ payload[n]
                byte checksum = (byte)(size ^ function);
                // Worked example: MSP_API_VERSION with no payload gives 0 ^ 1 = 0x01. MSP_STATUS
                // (101) gives 0x65.
                foreach (byte b in payload)
                {
                    checksum ^= b;
                }

                // Six fixed bytes: '$', 'M', '<', size, command and checksum. An empty
                // MSP_API_VERSION request is therefore 24 4D 3C 00 01 01.
                byte[] packet = new byte[6 + size];
                int index = 0;
                packet[index++] = 0x24;      // '$'
                packet[index++] = 0x4D;      // 'M'
                packet[index++] = 0x3C;      // '<'  direction: to FC
                packet[index++] = (byte)size; // payload size
                packet[index++] = function;   // command
                if (size > 0)
                {
                    Array.Copy(payload, 0, packet, 5, size);
                    index += size;
                }
                packet[index++] = checksum;   // checksum

                // The write can time out after 1000 ms (WriteTimeout). That raises
                // TimeoutException, which the general catch below only logs.
                _serialPort.Write(packet, 0, packet.Length);

                // 详细日志: 打印完整帧的十六进制
                var hex = new StringBuilder();
                foreach (var b in packet)
                {
                    hex.Append($"{b:X2} ");
                }
                LogReceived?.Invoke(this, $"[发送] {hex.ToString().Trim()} (len={packet.Length})");
            }
            catch (System.IO.IOException ioEx)
            {
                // An IOException on write is treated as a lost device and starts the
                // unexpected-disconnect path.
                LogReceived?.Invoke(this, $"[发送错误] IO异常: {ioEx.Message}");
                HandleUnexpectedDisconnect($"IO写异常: {ioEx.Message}");
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged and leave the connection state as it is.
                LogReceived?.Invoke(this, $"[发送错误] {ex.Message}");
            }
        }

        /// <summary>发送 MSP v2 命令</summary>
        public void SendMspV2Command(ushort function, byte[] payload = null)
        {
            // Unlike the v1 path, this one returns without logging when the port is closed or in
            // CLI mode.
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                return;
            }

            if (_isInCliMode)
            {
                return;
            }

            // A null payload becomes empty, which gives a size of 0.
            payload ??= Array.Empty<byte>();
            int size = payload.Length;

            try
            {
                // 帧格式:
                // $ X < [FLAG=0x00] [CMD_L] [CMD_H] [SIZE_L] [SIZE_H] [PAYLOAD...] [CHECKSUM]
                // Checksum = CRC8 DVB-S2 over FLAG, CMD, SIZE and payload
                byte checksum = Crc8DvbS2(0, 0x00); // FLAG = 0x00
                // The CRC is fed the same bytes, in the same order, as the frame below writes
                // after the direction byte: flag, code low, code high, size low, size high, then
                // the payload.
                checksum = Crc8DvbS2(checksum, (byte)(function & 0xFF)); // CMD low
                checksum = Crc8DvbS2(checksum, (byte)(function >> 8)); // CMD high
                checksum = Crc8DvbS2(checksum, (byte)(size & 0xFF));
                checksum = Crc8DvbS2(checksum, (byte)((size >> 8) & 0xFF));
                foreach (byte b in payload)
                {
                    checksum = Crc8DvbS2(checksum, b);
                }

                int idx = 0;
                // Eight header bytes, the payload and one checksum byte. An empty payload gives a
                // 9-byte frame.
                byte[] packet = new byte[8 + size + 1];
                // Worked example: MSP2_GET_TEXT (0x3006) with no payload starts 24 58 3C 00 06 30
                // 00 00, followed by the CRC byte.
                packet[idx++] = 0x24; // '$'
                packet[idx++] = 0x58; // 'X'
                packet[idx++] = 0x3C; // '<'  direction: to FC
                packet[idx++] = 0x00;                      // flag
                // The code is sent low byte first, so 0x3006 goes out as 06 then 30.
                packet[idx++] = (byte)(function & 0xFF);   // command low
                packet[idx++] = (byte)(function >> 8);     // command high
                packet[idx++] = (byte)(size & 0xFF);      // size low
                packet[idx++] = (byte)((size >> 8) & 0xFF); // size high
                if (size > 0)
                {
                    Array.Copy(payload, 0, packet, idx, size);
                    idx += size;
                }
                // The last slot, at index 8 plus the payload size.
                packet[idx] = checksum; // checksum

                _serialPort.Write(packet, 0, packet.Length);

                var hex = new StringBuilder();
                foreach (var b in packet)
                {
                    hex.Append($"{b:X2} ");
                }
                LogReceived?.Invoke(this, $"[发送V2] {hex.ToString().Trim()} (len={packet.Length})");
            }
            catch (System.IO.IOException ioEx)
            {
                // Handled the same way as the v1 path: an IO failure counts as a disconnect, and
                // anything else is only logged.
                LogReceived?.Invoke(this, $"[发送V2错误] IO异常: {ioEx.Message}");
                HandleUnexpectedDisconnect($"IO写异常(V2): {ioEx.Message}");
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke(this, $"[发送V2错误] {ex.Message}");
            }
        }

        /// <summary>发送 MSP2_BETAFLIGHT_BIND 对频命令</summary>
        public bool SendBindCommand()
        {
            // Returns false without logging when the port is closed or in CLI mode.
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                return false;
            }

            if (_isInCliMode)
            {
                return false;
            }

            try
            {
                // MSP2_BETAFLIGHT_BIND (0x3000) 固定帧: 24 58 3C 00 00 30 00 00 2B
                // $ X < [flag=0x00] [cmd=0x3000 LE] [size=0x0000 LE] [checksum=0x2B]
                byte[] packet = new byte[] { 0x24, 0x58, 0x3C, 0x00, 0x00, 0x30, 0x00, 0x00, 0x2B };

                // The frame bytes, checksum included, are hard-coded. Any change to the code or
                // payload needs the checksum recomputed the way SendMspV2Command does.
                _serialPort.Write(packet, 0, packet.Length);
                LogReceived?.Invoke(this, $"[发送] MSP2_BETAFLIGHT_BIND (0x3000) 帧: 24 58 3C 00 00 30 00 00 2B");

                // True means only that the bytes were written. No reply is awaited.
                return true;
            }
            catch (System.IO.IOException ioEx)
            {
                LogReceived?.Invoke(this, $"[对频错误] IO异常: {ioEx.Message}");
                HandleUnexpectedDisconnect($"对频IO异常: {ioEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke(this, $"[对频错误] {ex.Message}");
                return false;
            }
        }

        /// <summary>发送 CLI 命令文本（自动进入/退出CLI模式）</summary>
        public bool SendCliCommand(string command)
        {
            // Unlike the MSP senders, this does not check CLI mode, because it manages that mode
            // itself.
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                LogReceived?.Invoke(this, $"[CLI错误] 串口未打开，无法发送: {command}");
                return false;
            }

            try
            {
                // Only "#", after trimming, enters CLI mode. The flag is set before the write so
                // the controller's text reply goes to the line buffer.
                if (command.Trim() == "#")
                {
                    _isInCliMode = true;
                    _cliLineBuffer.Clear();
                    // Any partly parsed MSP frame is dropped so that later bytes are read as text.
                    _state = MspState.Idle;
                    _payload.Clear();
                    LogReceived?.Invoke(this, "[CLI] 进入CLI模式");
                    // WriteLine appends SerialPort.NewLine after the command.
                    _serialPort.WriteLine(command);
                    LogReceived?.Invoke(this, $"[CLI] 发送命令: {command}");
                    return true;
                }

                // Matches "exit" in any letter case. The flag is cleared before the write, so the
                // controller's later output goes through the MSP parser again, where non-'$' bytes
                // are dropped.
                if (command.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
                {
                    _isInCliMode = false;
                    // Sends out any partial line received so far so it is not lost when the mode
                    // changes.
                    FlushCliLineBuffer();
                    LogReceived?.Invoke(this, "[CLI] 退出CLI模式");
                    _serialPort.WriteLine(command);
                    LogReceived?.Invoke(this, $"[CLI] 发送命令: {command}");
                    return true;
                }

                if (!_isInCliMode)
                {
                    // Any other command while not in CLI mode first sends "#" with the same state
                    // reset as above.
                    _isInCliMode = true;
                    _cliLineBuffer.Clear();
                    _state = MspState.Idle;
                    _payload.Clear();
                    LogReceived?.Invoke(this, "[CLI] 自动进入CLI模式");
                    _serialPort.WriteLine("#");
                    LogReceived?.Invoke(this, $"[CLI] 发送命令: #");
                    // Blocks the calling thread for 80 ms so the controller can switch to CLI
                    // before the real command arrives.
                    Thread.Sleep(80);
                }

                _serialPort.WriteLine(command);
                LogReceived?.Invoke(this, $"[CLI] 发送命令: {command}");
                return true;
            }
            catch (System.IO.IOException ioEx)
            {
                // As in the MSP senders, an IO failure counts as a disconnect.
                LogReceived?.Invoke(this, $"[CLI错误] IO异常: {ioEx.Message}");
                HandleUnexpectedDisconnect($"IO写异常(CLI): {ioEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke(this, $"[CLI错误] {ex.Message}");
                return false;
            }
        }

        /// <summary>发送原始字节数据（CLI命令或其他原始数据）</summary>
        public bool WriteRaw(byte[] data)
        {
            // Writes in any mode. WriteCliConfigAsync depends on its return value to detect a lost
            // port.
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                LogReceived?.Invoke(this, "[RawWrite错误] 串口未打开");
                return false;
            }

            try
            {
                // A null array throws here, and the catch below turns that into false.
                _serialPort.Write(data, 0, data.Length);
                string hex = string.Join(" ", data.Select(b => $"{b:X2}"));
                LogReceived?.Invoke(this, $"[RawWrite] {hex}");

                return true;
            }
            catch (Exception ex)
            {
                // Every exception, IOException included, is only logged and returns false. This
                // path does not call HandleUnexpectedDisconnect.
                LogReceived?.Invoke(this, $"[RawWrite错误] {ex.Message}");
                return false;
            }
        }

        /// <summary>发送 CLI 模式进入字节 0x23 ('#') 主动进入 CLI 模式</summary>
        public void EnterCliMode()
        {
            // The flag is set before the write. If the port is closed, WriteRaw logs and returns
            // false, and CLI mode stays set.
            _isInCliMode = true;
            _cliLineBuffer.Clear();
            _state = MspState.Idle;
            _payload.Clear();
            LogReceived?.Invoke(this, "[CLI] 进入CLI模式（原始 0x23）");
            // Sends a single '#' byte with no line ending, unlike SendCliCommand.
            WriteRaw(new byte[] { 0x23 });
        }

        /// <summary>强制退出 CLI 模式（用于端口泄漏后的状态恢复）</summary>
        public void ForceExitCliMode()
        {
            // Does nothing outside CLI mode. Otherwise it clears the flag and sends out any
            // partial line as a last CliTextReceived.
            if (_isInCliMode)
            {
                _isInCliMode = false;
                FlushCliLineBuffer();
                LogReceived?.Invoke(this, "[CLI] 强制退出CLI模式（端口重置）");
            }
        }

        /// <summary>清空 CLI 行缓冲（调用前请确保已退出 CLI 模式）</summary>
        public void ResetCliBuffer()
        {
            // Only clears the text. It does not change the mode flag.
            _cliLineBuffer.Clear();
        }

        /// <summary>批量写入 CLI 配置命令，支持进度报告，返回 (成功数, 剩余失败数)</summary>
        public async Task<(int sentCount, int failedRemaining)> WriteCliConfigAsync(
            IReadOnlyList<string> commands,
            bool save,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            // A null or empty list returns (0, 0) and sends nothing, not even the CLI entry byte.
            if (commands == null || commands.Count == 0)
            {
                LogReceived?.Invoke(this, "[CLI写入] 没有可发送的命令");
                return (0, 0);
            }

            LogReceived?.Invoke(this, $"[CLI写入] 开始写入 {commands.Count} 条配置...");

            // 确保串口已打开
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                // When the port is closed, every command counts as failed.
                LogReceived?.Invoke(this, "[CLI写入] 进入 CLI 模式失败：串口未打开");
                return (0, commands.Count);
            }

            // Enter CLI mode using the same raw byte as "Start CLI"
            EnterCliMode();

            // Wait for CLI prompt to appear
            await Task.Delay(1000, cancellationToken);

            // Sends in order: enter CLI, wait 1 s, send each command with a 50 ms gap, then send
            // save or exit and leave CLI mode. Cancellation during a delay or at a loop check
            // throws OperationCanceledException out of the method, and no exit is sent on that
            // path.
            int sentCount = 0;
            int totalCommands = commands.Count;

            for (int i = 0; i < totalCommands; i++)
            {
                // Checked before each command, so a cancelled run stops between commands, never in
                // the middle of one.
                cancellationToken.ThrowIfCancellationRequested();

                var cmd = commands[i];
                // Each command gets a LF ending. Encoding.ASCII turns any non-ASCII character into
                // '?'.
                var cmdBytes = Encoding.ASCII.GetBytes(cmd + "\n");

                if (!WriteRaw(cmdBytes))
                {
                    // 串口断开
                    int remaining = totalCommands - i;
                    // Example: with 10 commands, a failed 4th write (i = 3) returns (3, 7). The
                    // failed command counts as remaining.
                    LogReceived?.Invoke(this, $"[CLI写入] 串口断开! 已发送 {sentCount}/{totalCommands}，剩余 {remaining} 条丢失");
                    ForceExitCliMode();
                    return (sentCount, remaining);
                }

                sentCount++;

                // 日志：只打前 3 条 + 最后 1 条（每 50 条中间会有进度日志）
                if (sentCount <= 3 || sentCount == totalCommands)
                {
                    // With 120 commands, this branch and the branch below log commands 1, 2, 3,
                    // 50, 100 and 120.
                    LogReceived?.Invoke(this, $"[CLI写入] [{i + 1}/{totalCommands}] {cmd}");
                }
                else if (sentCount % 50 == 0)
                {
                    LogReceived?.Invoke(this, $"[CLI写入] [{i + 1}/{totalCommands}] ... (已发送 {sentCount} 条)");
                }

                // Reports the running count of commands sent, not a percentage.
                progress?.Report(sentCount);
                // The gap paces the controller's input. 200 commands take about 10 s plus the 1 s
                // entry wait.
                await Task.Delay(50, cancellationToken);
            }

            LogReceived?.Invoke(this, $"[CLI写入] 已发送 {sentCount}/{totalCommands} 条");

            // Save runs only if at least one command was sent.
            if (save && sentCount > 0)
            {
                // FC 会写入 EEPROM/Flash 并软重启，串口必然断开。
                // 此过程中不发送任何额外错误消息（避免命令丢失弹窗误导用户）。
                LogReceived?.Invoke(this, "[CLI写入] 发送 save 命令，FC 正在保存到 Flash 并重启...");

                var saveBytes = Encoding.ASCII.GetBytes("save\n");
                // The result is not checked. The controller reboots after save, so the port is
                // expected to drop.
                WriteRaw(saveBytes);

                // 等 FC 处理 save 并软重启
                await Task.Delay(1500, cancellationToken);

                // 尝试发送 exit（可能失败，FC 已经重启）
                if (!WriteRaw(Encoding.ASCII.GetBytes("exit\n")))
                {
                    // 串口已断开，这是预期行为。
                    LogReceived?.Invoke(this, "[CLI写入] FC 已重启，串口断开（预期行为）");
                }
                // Clears CLI mode whether or not the exit write succeeded.
                ForceExitCliMode();

                LogReceived?.Invoke(this, "[CLI写入] 配置已保存! FC 重启中...");
            }
            else
            {
                var exitBytes = Encoding.ASCII.GetBytes("exit\n");
                // Without save, exit leaves CLI mode and the changes are not stored.
                WriteRaw(exitBytes);
                ForceExitCliMode();

                LogReceived?.Invoke(this, $"[CLI写入] {sentCount} 条配置命令已发送（未保存）");
            }

            // After the loop finishes, this is always (count, 0). Whether save or exit were
            // written does not change it.
            return (sentCount, totalCommands - sentCount);
        }

        /// <summary>将缓冲区中的文本按行分割并触发事件</summary>
        private void FlushCliLineBuffer()
        {
            // The text is trimmed, so a CR followed by LF raises one event: the CR sends the line
            // and the LF finds only an empty buffer.
            if (_cliLineBuffer.Length > 0)
            {
                var remainder = _cliLineBuffer.ToString().Trim();
                if (remainder.Length > 0)
                {
                    CliTextReceived?.Invoke(this, remainder);
                }
                _cliLineBuffer.Clear();
            }
        }

        /// <summary>请求 MSP 数据并等待响应</summary>
        public async Task<byte[]> RequestMspDataAsync(byte function, int timeoutMs = 3000)
        {
            // Returns null right away when no port is open.
            if (_serialPort == null || !_serialPort.IsOpen)
            {
                return null;
            }

            var tcs = new TaskCompletionSource<byte[]>();
            // The timer starts here, so timeoutMs also covers the send.
            var cts = new CancellationTokenSource(timeoutMs);

            void Handler(object s, MspMessage msg)
            {
                // Matches the code and direction 1, so our own '<' echo of the request does not
                // complete the wait. Function is a byte, so v2 codes above 255 are never matched.
                if (msg.Function == function && msg.Direction == 1)
                {
                    tcs.TrySetResult(msg.Payload);
                }
            }

            try
            {
                // Subscribing before sending makes sure a fast reply is not missed.
                MessageReceived += Handler;
                SendMspCommand(function);

                // On timeout the task completes with null instead of faulting. Whichever of the
                // reply or the timeout comes first wins through TrySetResult.
                cts.Token.Register(() => tcs.TrySetResult(null));

                return await tcs.Task;
            }
            catch
            {
                // Any exception becomes a null result, just like a timeout.
                return null;
            }
            finally
            {
                // The handler is always removed, even on timeout, so late replies do not reach a
                // finished request.
                MessageReceived -= Handler;
                cts.Dispose();
            }
        }

        /// <summary>串口数据接收事件</summary>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // The event can still fire while ForceDisconnect is clearing the field.
                if (_serialPort == null)
                {
                    return;
                }

                // Reads only what is buffered at this moment. The rest of a frame arrives through
                // later events and waits in _receiveBuffer.
                int bytesToRead = _serialPort.BytesToRead;
                if (bytesToRead > 0)
                {
                    byte[] data = new byte[bytesToRead];
                    _serialPort.Read(data, 0, bytesToRead);
                    // Any received byte counts as activity, even noise or CLI text.
                    LastActivityTime = DateTime.UtcNow;
                    _receiveBuffer.AddRange(data);

                    // 详细日志
                    if (bytesToRead > 0)
                    {
                        var hex = new StringBuilder();
                        // Only the first 32 bytes of each chunk are logged, with "..." added when
                        // there are more.
                        foreach (var b in data.Take(32))
                        {
                            hex.Append($"{b:X2} ");
                        }
                        string hexStr = hex.ToString().Trim();
                        if (data.Length > 32)
                        {
                            hexStr += $"...";
                        }
                        LogReceived?.Invoke(this, $"[接收] {hexStr}");
                    }

                    // The parser runs on the thread that raised DataReceived, and so do any
                    // MessageReceived and CliTextReceived handlers it calls.
                    ProcessReceiveBuffer();
                }
            }
            catch (System.IO.IOException ioEx)
            {
                // An IOException on read is treated as a lost device.
                LogReceived?.Invoke(this, $"[接收错误] IO异常: {ioEx.Message}");
                HandleUnexpectedDisconnect($"IO读异常: {ioEx.Message}");
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke(this, $"[接收错误] {ex.Message}");
            }
        }

        /// <summary>处理接收缓冲区 - 状态机解析 MSP 数据</summary>
        private void ProcessReceiveBuffer()
        {
            // Uses one byte per pass in every state except Payload, which takes the whole payload
            // at once. Payload and Checksum return early when their bytes have not arrived yet.
            while (_receiveBuffer.Count > 0)
            {
                byte b = _receiveBuffer[0];

                switch (_state)
                {
                    case MspState.Idle:
                        // In CLI mode '$' is ordinary text, so controller output with '$' in it
                        // does not start a frame.
                        if (b == 0x24 && !_isInCliMode) // '$' - CLI模式下忽略，不作为帧头
                        {
                            _receiveBuffer.RemoveAt(0);
                            _state = MspState.Header1;
                        }
                        else
                        {
                            // Outside CLI mode, any byte other than '$' in Idle is dropped, which
                            // resyncs the parser to the next '$'.
                            _receiveBuffer.RemoveAt(0);

                            // 仅在明确处于 CLI 模式时，将非'$'数据累积为文本行
                            if (_isInCliMode)
                            {
                                // CR or LF ends a line and sends it out.
                                if (b == 0x0A || b == 0x0D) // LF/CR
                                {
                                    FlushCliLineBuffer();
                                }
                                else if (b >= 0x20 && b < 0x7F)
                                {
                                    // Only printable ASCII (0x20 to 0x7E) is kept. Tabs, other
                                    // control bytes and bytes from 0x7F up are dropped.
                                    _cliLineBuffer.Append((char)b);
                                }
                            }
                        }
                        break;

                    // The byte after '$' chooses the protocol: 'M' for v1, 'X' for v2. Any other
                    // byte goes back to Idle and is lost.
                    case MspState.Header1:
                        _receiveBuffer.RemoveAt(0);
                        if (b == 0x4D) // 'M'
                        {
                            _state = MspState.Header2;
                            _isV2 = false;
                        }
                        else if (b == 0x58) // 'X' - MSP v2
                        {
                            _state = MspState.Header2X;
                            _isV2 = true;
                            // This default is overwritten in Header2X once the direction byte
                            // arrives.
                            _messageDirection = 0;
                        }
                        else
                        {
                            _state = MspState.Idle;
                        }
                        break;

                    // v1 direction: '<' gives 0 and '>' gives 1. Any other byte drops the frame.
                    case MspState.Header2:
                        _receiveBuffer.RemoveAt(0);
                        if (b == 0x3C || b == 0x3E)
                        {
                            _messageDirection = b == 0x3C ? (byte)0 : (byte)1; // '<' or '>' - FC 回传的帧是 '>'
                        }
                        else
                        {
                            _state = MspState.Idle;
                            break;
                        }
                        _state = MspState.Size;
                        break;

                    // For v2, the flag byte comes after the direction, before the code.
                    case MspState.Header2X:
                        // MSP v2 direction
                        _receiveBuffer.RemoveAt(0);
                        if (b == 0x3C || b == 0x3E)
                        {
                            _messageDirection = b == 0x3C ? (byte)0 : (byte)1; // '<' or '>' - FC 响应是 '>'
                            _state = MspState.Flag;
                        }
                        else
                        {
                            _state = MspState.Idle;
                        }
                        break;

                    // From here the v2 layout is size low, size high, then the payload.
                    case MspState.SizeLo:
                        // v2 size low byte
                        _receiveBuffer.RemoveAt(0);
                        _payloadSize = b & 0xFF;
                        _crc = Crc8DvbS2(_crc, b);
                        _state = MspState.SizeHi;
                        break;

                    case MspState.SizeHi:
                        // v2 size high byte
                        _receiveBuffer.RemoveAt(0);
                        // The v2 size is little-endian: low 0x10 and high 0x01 give 272. The
                        // receive checksum here is a CRC8 DVB-S2 over flag, code, size bytes and payload.
                        _payloadSize |= (b << 8);
                        _crc = Crc8DvbS2(_crc, b); // accumulate checksum
                        // A frame with no payload goes straight to its checksum byte.
                        _state = _payloadSize == 0 ? MspState.Checksum : MspState.Payload;
                        break;

                    // The v2 CRC starts over from 0 with the flag byte. A flag of 0x00 leaves it
                    // at 0.
                    case MspState.Flag:
                        // v2 flag byte (reserved, typically 0x00), first after the direction
                        _receiveBuffer.RemoveAt(0);
                        _crc = Crc8DvbS2(0, b); // accumulate checksum
                        _payload.Clear();
                        _v2CodeBytes = 0;
                        _state = MspState.Code; // v2 code is 2 bytes, little-endian
                        break;

                    // v1 size byte. The checksum is seeded with it, matching the sender's size ^
                    // cmd.
                    case MspState.Size:
                        _receiveBuffer.RemoveAt(0);
                        _payloadSize = b & 0xFF;
                        _crc = b;
                        _payload.Clear();
                        _state = MspState.Code;
                        break;

                    // Example: v2 code bytes 06 then 30 give 0x3006. A v1 code is a single byte
                    // followed by the payload, or by the checksum when the size is 0.
                    case MspState.Code:
                        _receiveBuffer.RemoveAt(0);
                        if (_isV2)
                        {
                            _crc = Crc8DvbS2(_crc, b);
                            if (_v2CodeBytes++ == 0)
                            {
                                _messageCode = b & 0xFF;
                            }
                            else
                            {
                                _messageCode |= (b << 8);
                                _state = MspState.SizeLo;
                            }
                            break;
                        }
                        _messageCode = b & 0xFF;
                        _crc ^= b;
                        _state = MspState.Payload;
                        if (_payloadSize == 0)
                        {
                            _state = MspState.Checksum;
                        }
                        break;

                    // If only part of the payload is buffered (for example 10 of 16 bytes),
                    // nothing is used and the parser returns. The next DataReceived resumes in
                    // this state.
                    case MspState.Payload:
                        // 检查缓冲区是否有足够数据
                        if (_receiveBuffer.Count >= _payloadSize)
                        {
                            for (int i = 0; i < _payloadSize; i++)
                            {
                                byte pb = _receiveBuffer[i];
                                _payload.Add(pb);
                                _crc = _isV2 ? Crc8DvbS2(_crc, pb) : (byte)(_crc ^ pb); // v2: CRC8 DVB-S2; v1: size ^ cmd ^ payload[0] ^ ...
                            }
                            _receiveBuffer.RemoveRange(0, _payloadSize);
                            _state = MspState.Checksum;
                        }
                        else
                        {
                            return; // 等待更多数据
                        }
                        break;

                    // The checksum byte has to be buffered before the frame can finish.
                    case MspState.Checksum:
                        if (_receiveBuffer.Count >= 1)
                        {
                            _receiveBuffer.RemoveAt(0);
                            _crcReceived = b;

                            // Frames whose checksum matches are logged and sent out. Frames whose
                            // checksum does not match are logged and dropped.
                            if (_crcReceived == _crc)
                            {
                                LogReceived?.Invoke(this, $"[收到] 命令码={_messageCode}, 长度={_payloadSize}");
                                byte[] payloadArray = _payload.ToArray();
                                // Only a reply with direction 1 sets the probe flag. Our own echo,
                                // with direction 0, does not.
                                if (_messageCode == MSP_API_VERSION && _messageDirection == 1)
                                {
                                    // 只有设备响应 (direction=1) 时才设置，忽略自己的回显 (direction=0)
                                    _gotApiVersion = true;
                                    LogReceived?.Invoke(this, "[收到] MSP_API_VERSION 响应!");
                                }
                                // Raised for both directions.
                                MessageReceived?.Invoke(this, new MspMessage
                                {
                                    Function = _messageCode,
                                    Payload = payloadArray,
                                    Direction = _messageDirection
                                });
                            }
                            else
                            {
                                LogReceived?.Invoke(this, $"[CRC错误] 期望={_crc:X2} 收到={_crcReceived:X2}");
                            }

                            // The state goes back to Idle after a match or a mismatch, so one bad
                            // frame does not stop parsing.
                            _state = MspState.Idle;
                            _payload.Clear();
                        }
                        else
                        {
                            return;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// CRC-8 with polynomial 0xD5, most significant bit first, with no reflection or final XOR.
        /// Callers pass the running value, starting from 0. Example: Crc8DvbS2(0, 0x01) shifts the
        /// bit up to 0x80 over seven rounds, and the eighth round gives 0x100 ^ 0xD5, which
        /// truncates to 0xD5.
        /// </summary>
        private static byte Crc8DvbS2(byte crc, byte a)
        {
            crc ^= a;
            for (int i = 0; i < 8; i++)
            {
                crc = (crc & 0x80) != 0 ? (byte)((crc << 1) ^ 0xD5) : (byte)(crc << 1);
            }
            return crc;
        }

        /// <summary>串口错误事件</summary>
        private void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            // Every SerialError type (frame, overrun, parity and others) is treated as a
            // disconnect.
            try
            {
                var eventType = e.EventType;
                LogReceived?.Invoke(this, $"[硬件错误] SerialError.{eventType}，串口设备可能已断开");
            }
            catch
            {
                // 忽略写日志时的未知异常
            }

            // This runs even if logging failed, so the teardown still happens.
            HandleUnexpectedDisconnect($"硬件错误: {e.EventType}");
        }

        private void HandleUnexpectedDisconnect(string reason)
        {
            // Returns at once if a disconnect is already being handled.
            if (_isHandlingDisconnect)
            {
                return;
            }

            try
            {
                _isHandlingDisconnect = true;

                // Does nothing when no connection is marked. That covers the probe phase of
                // TryConnectAsync, so errors while probing do not raise UnexpectedDisconnected.
                // The finally block still resets the guard.
                if (!_isConnected)
                {
                    return;
                }

                LogReceived?.Invoke(this, $"[断开] 未预期断开: {reason}");
                // Teardown happens before the event, so handlers that reconnect start from a
                // closed port.
                ForceDisconnect();
                UnexpectedDisconnected?.Invoke(this, reason);
            }
            catch (Exception ex)
            {
                LogReceived?.Invoke(this, $"[断开错误] {ex.Message}");
            }
            finally
            {
                _isHandlingDisconnect = false;
            }
        }
    }

    /// <summary>MSP 消息结构</summary>
    public class MspMessage
    {
        /// <summary>
        /// Holds a v1 code (0 to 255) or a v2 code (up to 0xFFFF) in the same int.
        /// </summary>
        public int Function { get; set; }
        /// <summary>
        /// 0 for a '&lt;' frame and 1 for a '&gt;' reply, as set by the parser.
        /// </summary>
        public byte Direction { get; set; }
        /// <summary>
        /// Starts as an empty array, and the parser always assigns a new array, even for frames
        /// with no payload.
        /// </summary>
        public byte[] Payload { get; set; } = Array.Empty<byte>();
    }
}
