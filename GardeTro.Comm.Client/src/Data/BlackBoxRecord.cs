/*
 * Describes one black-box log in bf_blackboxes, owned by an aircraft and optionally linked to a
 * config backup, with flight statistics, tags and a score. ShortBlackBoxId strips hyphens and
 * keeps at most 8 characters, so "3f2a1b4c-9d…" becomes "3f2a1b4c", while an id shorter than 8 is
 * returned unchanged. IsInfoIncomplete flags logs missing tags or a score.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GardeTro.Comm.Client.Data
{
    /// <summary>
    /// 黑匣子日志记录（对应 bf_blackboxes）
    /// </summary>
    [Table("bf_blackboxes")]
    public class BlackBoxRecord
    {
        [Key]
        [MaxLength(36)]
        public string BlackBoxId { get; set; } = Guid.NewGuid().ToString();

        [Required]
        [MaxLength(36)]
        public string AircraftId { get; set; } = "";

        /// <summary>
        /// Optional link to a config backup; ClientDbContext clears it to null when that config is
        /// deleted, leaving the log in place.
        /// </summary>
        [MaxLength(36)]
        public string? BfConfigId { get; set; }

        public long? FileSizeBytes { get; set; }

        [MaxLength(36)]
        public string? FileHash { get; set; }

        /// <summary>文件格式类型：BFL / BBL</summary>
        [MaxLength(10)]
        public string? FileFormat { get; set; }

        public int? SampleRate { get; set; }
        public bool HasGPS { get; set; }
        public int? TotalDataPoints { get; set; }

        /// <summary>8 位短码（BlackBoxId 去掉 - 后取前 8 位），用于 UI 显示和文件名</summary>
        [NotMapped]
        public string ShortBlackBoxId => BlackBoxId?.Length >= 8 ? BlackBoxId.Replace("-", "")[..Math.Min(8, BlackBoxId.Replace("-", "").Length)] : (BlackBoxId ?? "");
        public double? DurationMs { get; set; }

        // 速度 / 加速度
        public double? MaxSpeed { get; set; }
        public double? AvgSpeed { get; set; }
        public double? MaxG { get; set; }
        public double? AvgG { get; set; }

        /// <summary>主观体验标签（JSON 数组）</summary>
        [MaxLength(4000)]
        public string? SubjectiveTagsJson { get; set; }

        /// <summary>客观特征标签（JSON 数组）</summary>
        [MaxLength(4000)]
        public string? ObjectiveTagsJson { get; set; }

        /// <summary>本次飞行评分(0-12000)</summary>
        public int? UserScore { get; set; }

        public bool IsUsedForTraining { get; set; }

        public string? Notes { get; set; }

        /// <summary>标签或评分未填写时为 true</summary>
        [NotMapped]
        public bool IsInfoIncomplete =>
            string.IsNullOrWhiteSpace(SubjectiveTagsJson)
            || string.IsNullOrWhiteSpace(ObjectiveTagsJson)
            || UserScore == null || UserScore == 0;

        /// <summary>
        /// IsInfoIncomplete treats a UserScore of 0 as missing and whitespace-only tag JSON as
        /// empty. As with the other records, SyncStatus drops to 0 when a modified log is saved.
        /// </summary>
        public int SyncStatus { get; set; }
        public DateTime? SyncAt { get; set; }

        public DateTime UploadedAt { get; set; } = DateTime.UtcNow;
    }
}
