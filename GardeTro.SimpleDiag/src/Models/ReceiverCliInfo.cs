using System;

namespace GardeTro.SimpleDiag.Models;

/// <summary>
/// 接收机 CLI 配置快照（从 FC 逐条查询而来），直接对齐 Configurator 的 serial_rx / rx_spi_protocol 两条字段。
/// </summary>
public class ReceiverCliInfo
{
    /// <summary>rx_range：SERIAL / SPI / NONE，仅用于显示，不参与绑定判定。</summary>
    public string? RxProvider { get; set; }

    /// <summary>serial_rx：具体协议名称，NONE 表示未配置。仅最近一次 refresh 成功后存在，用于 BindSupport。</summary>
    public string? SerialRxProvider { get; set; }

    /// <summary>知道 RX 配置内容（或确定没配）。仅内存字段，不落盘。</summary>
    public bool IsIdentified => !string.IsNullOrWhiteSpace(RxProvider)
        || !string.IsNullOrWhiteSpace(SerialRxProvider)
        || RxSpiProtocol > 0;

    /// <summary>展示用的协议名称。UART 串口取 serial_rx；SPI 取 INAV spi_rx_protocol 枚举值。</summary>
    public string ProtocolDisplayName
    {
        get
        {
            // serial_rx is checked before SPI, so when both are set this shows the UART name while
            // ShortSummary and BindSupport use SPI. A serial_rx of "NONE" shows as "NONE (UART)".
            if (!string.IsNullOrWhiteSpace(SerialRxProvider))
                return SerialRxProvider + " (UART)";

            // Both 0 (NONE) and -1 (not read) count as no SPI receiver.
            if (RxSpiProtocol > 0)
                return GetSpiProtocolName(RxSpiProtocol) + " (SPI)";

            return "未知";
        }
    }

    /// <summary>展示用的模式名称，优先从 rx_range 推导，不参与「支不支持」判定。</summary>
    public string ModeDisplayName
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(RxProvider))
            {
                // rx_range is matched case-sensitively here, and unrecognised values are shown as
                // read.
                return RxProvider switch
                {
                    "SERIAL" => "串口",
                    "SPI" => "SPI 总线",
                    "NONE" => "未配置",
                    _ => RxProvider
                };
            }

            // 无 rx_range 时按序兜底
            if (!string.IsNullOrWhiteSpace(SerialRxProvider) && !SerialRxProvider.Equals("NONE", StringComparison.OrdinalIgnoreCase))
                return "串口";

            if (RxSpiProtocol > 0)
                return "SPI 总线";

            return "未配置";
        }
    }

    /// <summary>INAV SPI 协议枚举（rx_spi_protocol 的值），-1 = 未读到。</summary>
    public int RxSpiProtocol { get; set; } = -1;

    /// <summary>INAV rx_spi_id（SFHSS 等 SPI 协议需要的 ID），-1 = 未读到。</summary>
    public int RxSpiId { get; set; } = -1;

    /// <summary>SPI 协议枚举值的名称映射（对齐 spi_rx.h 的 RX_SPI_xxx 枚举）。</summary>
    public static string GetSpiProtocolName(int proto) => proto switch
    {
        0 => "NONE",
        1 => "NRF24_V1_0",
        2 => "NRF24_V2_0",
        3 => "CYRF6936_DAT32K",
        4 => "A7105",
        5 => "A7105_DAT32K",
        6 => "NRF905",
        7 => "FRSKY_D8",
        8 => "FRSKY_D16",
        9 => "FRSKY_D16_8CH",
        10 => "EXPRESSLRS",
        11 => "SX1276",
        _ => $"SPI_PROTO_{proto}"
    };

    /// <summary>用于 UI 摘要的文字，如「SPI 总线 · EXPRESSLRS」。</summary>
    public string ShortSummary
    {
        get
        {
            var mode = ModeDisplayName;
            // SPI takes precedence over serial_rx. The mode still comes from rx_range, so it may
            // name a different bus than the protocol.
            if (RxSpiProtocol > 0)
                return $"{mode} · {GetSpiProtocolName(RxSpiProtocol)}";

            if (!string.IsNullOrWhiteSpace(SerialRxProvider))
                return $"{mode} · {SerialRxProvider}";

            return mode;
        }
    }

    /// <summary>绑定能力独立判定，与 IsIdentified / ModeDisplayName 等任何上游字段无关。</summary>
    public BindSupport BindSupport
    {
        get
        {
            // 1. rx_spi_protocol > 0 表示 SPI 接收机 → 支持 MSP 绑定
            if (RxSpiProtocol > 0)
                return BindSupport.MspBindOnly;

            // 2. serial_rx 包含协议名 → UART 接收机，非 SBUS 的支持绑定
            if (!string.IsNullOrWhiteSpace(SerialRxProvider))
            {
                // Only SBUS and NONE, in any case, give NotApplicable. Every other non-blank
                // serial_rx value gives MspBindOnly.
                return SerialRxProvider.Equals("SBUS", StringComparison.OrdinalIgnoreCase)
                    || SerialRxProvider.Equals("NONE", StringComparison.OrdinalIgnoreCase)
                    ? BindSupport.NotApplicable
                    : BindSupport.MspBindOnly;
            }

            // Neither field was read, so SupportsMspBind is false.
            return BindSupport.Unknown;
        }
    }

    public bool SupportsMspBind => BindSupport == BindSupport.MspBindOnly;
}
