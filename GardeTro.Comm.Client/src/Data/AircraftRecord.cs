/*
 * Defines the local aircraft row stored in cfg_aircrafts, mixing persisted columns with
 * [NotMapped] values that live only in memory, such as connection state, selection and cloud-side
 * scores. ClientDbContext gives HardwareId a unique index, and deletes an aircraft's config and
 * black-box rows when the aircraft row itself is deleted; setting IsDeleted does not delete the
 * row. Saving a modified instance through that context sets SyncStatus back to 0 unless SyncStatus
 * itself was assigned in the same save.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GardeTro.Comm.Client.Data
{
    /// <summary>
    /// 本地无人机型号记录
    /// </summary>
    [Table("cfg_aircrafts")]
    public class AircraftRecord
    {
        /// <summary>
        /// The key defaults to a new GUID string, whose 36-character hyphenated form exactly fills
        /// MaxLength(36); config and black-box rows reference it through their AircraftId.
        /// </summary>
        [Key]
        [MaxLength(36)]
        public string AircraftId { get; set; } = Guid.NewGuid().ToString();

        // ── 机型/画幅信息 ──

        [Required]
        [MaxLength(128)]
        public string DisplayName { get; set; } = "";

        /// <summary>机型ID（= slug，申请公开后成为 cfg_drone_type_suggestion.UnifiedSlug）</summary>
        [MaxLength(36)]
        public string? DroneTypeId { get; set; }

        /// <summary>品牌ID（CloudFlightBrand.BrandId）</summary>
        [MaxLength(36)]
        public string? BrandId { get; set; }

        /// <summary>
        /// 飞控硬件标识
        /// </summary>
        [Required]
        [MaxLength(128)]
        public string HardwareId { get; set; } = "";

        /// <summary>
        /// Nullable byte codes, so an aircraft with no frame, structure or prop size chosen stores
        /// NULL rather than 0; any value must fit 0–255.
        /// </summary>
        public byte? FrameTypeCodeID { get; set; }
        public byte? FrameStructureCodeID { get; set; }
        public byte? PropSizeCodeID { get; set; }

        /// <summary>飞行练习场景代码 JSON 数组，如 ["2","7","3"]</summary>
        [MaxLength(1024)]
        public string? FlightScenes { get; set; }

        /// <summary>飞行板名称（飞控厂商/型号）</summary>
        [MaxLength(128)]
        public string? BoardName { get; set; }

        /// <summary>社区飞控 flight_controller_id（FK → flight_controller.id）</summary>
        [MaxLength(36)]
        public string? FlightControllerId { get; set; }

        /// <summary>从 FrameName 解析并规范化的 slug，用于云端模糊匹配</summary>
        [MaxLength(128)]
        public string? FrameNameSlug { get; set; }

        /// <summary>用户对飞机的评分（0~12000）</summary>
        public int? Score { get; set; }

        /// <summary>
        /// Firmware text may be up to 128 characters here, but BfConfigRecord caps its
        /// FirmwareVersion at 18, so a value copied between the two must fit the shorter limit.
        /// </summary>
        [MaxLength(128)]
        public string? FirmwareVersion { get; set; }

        [MaxLength(64)]
        public string? FirmwareType { get; set; }
        /// <summary>
        /// Physical specs are nullable ints, so an empty column stays distinct from 0.
        /// </summary>
        public int? Weight { get; set; }
        public int? Blades { get; set; }
        public int? MotorKV { get; set; }
        public int? StatorSize { get; set; }

        /// <summary>电池设定 JSON：[{"cells":"6-8","brand":"GNB","maH":"650","dischargeRate":"150"}]</summary>
        [MaxLength(4000)]
        public string? BatterySetting { get; set; }

        /// <summary>备注</summary>
        [MaxLength(512)]
        public string? Notes { get; set; }

        // ── 云上拉取 ──

        /// <summary>是否已公开（社区标签公开，数据上传仍是机型匿名）</summary>
        public bool IsPublished { get; set; }

        /// <summary>
        /// 本地软删除标记。删除本地机型不会删除备份记录。
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>当前连接飞机的 HardwareId（统一构造方式）</summary>
        [NotMapped]
        public string HardwareIdDisplay => HardwareId;

        /// <summary>是否为当前连接飞机（连上飞控时设置）</summary>
        [NotMapped]
        public bool IsCurrentConnected { get; set; }

        /// <summary>是否被用户选中</summary>
        [NotMapped]
        public bool IsSelected { get; set; }

        // ── 云上数据（只读，登录同步后填充，纯内存不存库）──

        /// <summary>该机型全站平均评分（0-12000）</summary>
        [NotMapped]
        public double? AvgScore { get; set; }

        /// <summary>DroneTypeId 对应的类别评分</summary>
        [NotMapped]
        public double? DroneTypeScore { get; set; }

        /// <summary>FrameNameSlug 对应的分组评分</summary>
        [NotMapped]
        public double? FrameNameScore { get; set; }

        // ── 同步状态 ──
        public int SyncStatus { get; set; }
        /// <summary>
        /// SyncAt is not touched by the automatic reset in ClientDbContext, so after an edit it can
        /// still hold an earlier sync time while SyncStatus reads 0.
        /// </summary>
        public DateTime? SyncAt { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    }
}
