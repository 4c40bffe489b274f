/*
 * Describes one stored Betaflight CLI backup in bf_configs, tied to an aircraft through
 * AircraftId, with persisted metadata and labelling fields plus [NotMapped] display helpers.
 * ImportSourceDisplay maps the three known source codes to labels, passes any other text through
 * unchanged and shows 未知 for null. FileSizeDisplay picks B, KB or MB by byte thresholds.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GardeTro.Comm.Client.Data
{
    /// <summary>
    /// Betaflight CLI 配置备份记录（对应 bf_configs）
    /// 存储从飞控读取的 diff all 入库记录（本地元数据 + 展示/查询）。
    /// </summary>
    [Table("bf_configs")]
    public class BfConfigRecord
    {
        [Key]
        [MaxLength(36)]
        public string ConfigId { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Required link to AircraftRecord.AircraftId; ClientDbContext deletes this config when
        /// that aircraft row is deleted, and black-box logs pointing at it get their BfConfigId set
        /// to null instead of being deleted.
        /// </summary>
        [Required]
        [MaxLength(36)]
        public string AircraftId { get; set; } = "";

        /// <summary>
        /// Feeds FileSizeDisplay: 1536 gives 1536 / 1024.0 = "1.5 KB", 2097152 gives "2.0 MB", and
        /// null gives "--".
        /// </summary>
        public long? FileSizeBytes { get; set; }

        /// <summary>
        /// Indexed in ClientDbContext for lookups by hash; any stored hash string must fit 36
        /// characters.
        /// </summary>
        [MaxLength(36)]
        public string? FileHash { get; set; }

        [MaxLength(128)]
        public string? BoardName { get; set; }

        [MaxLength(18)]
        public string? FirmwareVersion { get; set; }

        [MaxLength(64)]
        public string? FirmwareType { get; set; }

        [MaxLength(36)]
        public string? CraftName { get; set; }

        [MaxLength(36)]
        public string? PilotName { get; set; }

        /// <summary>个人评分(0-12000)</summary>
        public int UserScore { get; set; }

        /// <summary>加权平均评分</summary>
        [NotMapped]
        public double? Score { get; set; }

        /// <summary>练习场景代码（仅用于数据标注，不影响无人机配置），JSON 数组格式，如 ["2","7","3"]</summary>
        [MaxLength(4000)]
        public string? ScenesJson { get; set; }

        /// <summary>主观体验标签（JSON 数组，如 ["悬浮好","手感好"]）</summary>
        [MaxLength(4000)]
        public string? SubjectiveTagsJson { get; set; }

        /// <summary>特征快速输入标签（JSON 数组，如 ["i2f趋向","d2f趋向","btfl增稳逻辑"]）</summary>
        [MaxLength(4000)]
        public string? FeatureTagsJson { get; set; }

        /// <summary>导入方式：serial（串口备份）/ file（静态备份文件）/ community（社区下载）</summary>
        [MaxLength(32)]
        public string? ImportSource { get; set; }

        /// <summary>PID Profile 序号（0-based）</summary>
        public int? ActivePidProfile { get; set; }

        /// <summary>Rate Profile 序号（0-based）</summary>
        public int? ActiveRateProfile { get; set; }

        /// <summary>用户自动生成标记的信息已补充完整，这个配对的user_score是有训练价值的
        /// （撤回公开需重新标记为否）</summary>
        public bool IsUsedForTraining { get; set; }

        /// <summary>备注</summary>
        [MaxLength(512)]
        public string? Notes { get; set; }

        /// <summary>是否被用户选中</summary>
        [NotMapped]
        public bool IsSelected { get; set; }

        /// <summary>
        /// Saving a modified config resets SyncStatus to 0 unless SyncStatus was itself assigned in
        /// that save, so a synced value set alongside other edits in one SaveChanges call is kept.
        /// </summary>
        public int SyncStatus { get; set; }
        public DateTime? SyncAt { get; set; }

        /// <summary>
        /// CreatedAt also has a datetime('now') SQL default stored as TEXT for rows inserted
        /// without a value; UploadedAt has only the C# initializer.
        /// </summary>
        [Required]
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UploadedAt { get; set; } = DateTime.UtcNow;

        /// <summary>导入方式显示名</summary>
        [NotMapped]
        public string ImportSourceDisplay => ImportSource switch
        {
            "serial" => "串口备份",
            "file" => "文件导入",
            "community" => "社区下载",
            _ => ImportSource ?? "未知"
        };

        /// <summary>文件大小显示（自动转 KB/MB）</summary>
        [NotMapped]
        public string FileSizeDisplay => FileSizeBytes switch
        {
            null => "--",
            < 1024 => $"{FileSizeBytes} B",
            < 1048576 => $"{FileSizeBytes / 1024.0:F1} KB",
            _ => $"{FileSizeBytes / 1048576.0:F1} MB"
        };
    }
}
