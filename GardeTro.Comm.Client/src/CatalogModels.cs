/*
 * Data shapes carried as JSON payloads: catalog entries for brands, frames, prop sizes, scenes,
 * tags and components, aircraft submission and sync payloads, match and paging results, user
 * account results and small request records. Apart from the derived Code properties on catalog
 * items, the id-based equality of FlightSceneItem and the exception's constructors, the classes
 * hold only auto-properties. String and list members initialised to "" or new() keep those values
 * until a deserializer or caller sets them, so reads in that default state give empty text or an
 * empty list rather than null. Two result types are internal to the assembly.
 */
using GardeTro.Comm.Client;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace GardeTro.Comm.Client
{
    /// <summary>
    /// Visible only inside this assembly; its three string members start as "" so reads before
    /// assignment give empty text rather than null.
    /// </summary>
    internal class ClientRegisterResult
    {
        public Guid ClientId { get; set; }
        public string ClientName { get; set; } = "";
        public string Status { get; set; } = "";
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Also internal; pairs a client Guid with a single IsLock flag and nothing else.
    /// </summary>
    internal class ClientLockCheckResult
    {
        public Guid ClientId { get; set; }
        public bool IsLock { get; set; }
    }
    // 品牌项
    public class BrandItem
    {
        public int Id { get; set; }
        public string Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? BrandId { get; set; }
        public string? LogoUrl { get; set; }
        public string? Country { get; set; }
        public string? Website { get; set; }
        public double Score { get; set; }
        public bool IsRecommendation { get; set; }

        // Code = BrandId（优先），如果没有则用 Slug
        public string Code => BrandId ?? Slug ?? "";
    }

    // 机型名称项
    public class FrameNameItem
    {
        public string? FrameNameId { get; set; }
        public string Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? BrandId { get; set; }
        public string? PropSizeId { get; set; }
        public int? UsedCount { get; set; }
        public double Score { get; set; }
        public int SortOrder { get; set; }

        // Code = Slug 或 FrameNameId
        public string Code => Slug ?? FrameNameId ?? "";
    }

    // 机架类型项（RackType 单选）
    public class FrameTypeItem
    {
        public string? FrameTypeId { get; set; }
        /// <summary>
        /// A byte, so values run 0 to 255; it is the numeric form that Code falls back to.
        /// </summary>
        public byte CodeID { get; set; }
        public string? Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? Icon { get; set; }
        public string? Description { get; set; }

        // Code = CodeID 或 Slug
        public string Code => Slug ?? CodeID.ToString();
    }

    // 机架结构项（Frame 多选）
    public class FrameStructureItem
    {
        public string? FrameStructureId { get; set; }
        public byte CodeID { get; set; }
        public string? Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? Description { get; set; }

        // Code = CodeID 或 Slug
        public string Code => Slug ?? CodeID.ToString();
    }

    // 桨叶尺寸项（单选）
    public class PropSizeItem
    {
        public string? PropSizeId { get; set; }
        public byte CodeID { get; set; }
        public string? Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public double PropSizeInch { get; set; }
        public int? TypicalWheelbase { get; set; }
        public string? Description { get; set; }

        // Code = CodeID 或 Slug
        public string Code => Slug ?? CodeID.ToString();
    }

    /// <summary>
    /// Refers to the brand, frame type, frame name, frame structure, prop size and typical
    /// components by string id only. DroneTypeFullItem repeats these fields except BrandId and adds
    /// the resolved component objects.
    /// </summary>
    public class DroneTypeItem
    {
        public string? DroneTypeId { get; set; }
        public string DisplayName { get; set; } = "";
        public string? BrandId { get; set; }
        public string? FrameTypeId { get; set; }
        public string? FrameNameId { get; set; }
        public string? FrameStructureId { get; set; }
        /// <summary>
        /// Kept as raw text; nothing in these models parses it.
        /// </summary>
        public string? FlightScenesJson { get; set; }
        public string? PropSizeId { get; set; }
        public double Score { get; set; }
        public string? TypicalMotorId { get; set; }
        public string? TypicalPropellerId { get; set; }
        public string? TypicalFCId { get; set; }
        public string? TypicalEscId { get; set; }
        public string? TypicalBatteryId { get; set; }
        public string? TypicalVtxId { get; set; }
        public string? TypicalReceiverId { get; set; }
        public string? TypicalAntennaId { get; set; }
        public int? Weight { get; set; }
        public string? Description { get; set; }
        public int SortOrder { get; set; }
    }

    /// <summary>
    /// Equality uses FlightSceneId alone, compared case-insensitively, so HashSet, Dictionary keys,
    /// Distinct and Contains treat "Race" and "race" as the same scene whatever the DisplayName or
    /// CodeID. The == operator is not overloaded and still compares references.
    /// </summary>
    public class FlightSceneItem : IEquatable<FlightSceneItem>
    {
        public string? FlightSceneId { get; set; }
        public string DisplayName { get; set; } = "";
        public byte CodeID { get; set; }
        public string? Icon { get; set; }
        public string? Description { get; set; }
        public int SortOrder { get; set; }

        /// <summary>
        /// Two items whose FlightSceneId are both null compare equal, while a null other is never
        /// equal.
        /// </summary>
        public bool Equals(FlightSceneItem? other)
            => other != null && string.Equals(FlightSceneId, other.FlightSceneId, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Any object that is not a FlightSceneItem becomes null through the as cast and so
        /// compares unequal.
        /// </summary>
        public override bool Equals(object? obj) => Equals(obj as FlightSceneItem);
        /// <summary>
        /// Uses the same OrdinalIgnoreCase comparison as Equals, so equal items hash alike, and a
        /// null id hashes to 0 to match the null-equals-null case. Changing FlightSceneId after an
        /// item is put in a hash set or used as a key changes its hash, and lookups then miss it.
        /// </summary>
        public override int GetHashCode() => FlightSceneId?.GetHashCode(StringComparison.OrdinalIgnoreCase) ?? 0;
    }

    public class FeatureTagItem
    {
        public string? FeatureTagId { get; set; }
        public string DisplayName { get; set; } = "";
        public byte CodeID { get; set; }
        /// <summary>
        /// Both kept as plain strings; these models neither run the command nor parse the JSON.
        /// </summary>
        public string? CliCommand { get; set; }
        public string? RequiredConfigJson { get; set; }
        public string? Description { get; set; }
        public int SortOrder { get; set; }
    }

    public class SubjectiveTagItem
    {
        public string? SubjectiveID { get; set; }
        public string DisplayName { get; set; } = "";
        public byte CodeID { get; set; }
        public string? Description { get; set; }
        public bool IsBad { get; set; }
    }

    public class ObjectiveTagItem
    {
        public string? ObjectiveID { get; set; }
        public string DisplayName { get; set; } = "";
        public byte CodeID { get; set; }
        public string? Description { get; set; }
    }

    public class BatteryItem
    {
        public string? BatteryId { get; set; }
        public string? DischargeRate { get; set; }
        /// <summary>
        /// The cell count is held as text, not a number. BatteryType reads "LiPo" unless something
        /// overwrites it.
        /// </summary>
        public string CellCount { get; set; } = "";
        public string? CellType { get; set; }
        public int? BatteryCapacity { get; set; }
        public string BatteryType { get; set; } = "LiPo";
        public string? DisplayName { get; set; }
        public string? BrandId { get; set; }
    }

    public class VtxItem
    {
        public string? VtxId { get; set; }
        /// <summary>
        /// VtxType reads "analog" unless something overwrites it.
        /// </summary>
        public string VtxType { get; set; } = "analog";
        public string Slug { get; set; } = "";
        public int? MaxPower { get; set; }
        public int? Channels { get; set; }
        public string? DisplayName { get; set; }
        public string? BrandId { get; set; }
    }

    public class ReceiverItem
    {
        public string? ReceiverId { get; set; }
        public string ReceiverType { get; set; } = "";
        public string? Frequency { get; set; }
        public string DisplayName { get; set; } = "";
        public string? BrandId { get; set; }
    }

    public class AntennaItem
    {
        public string? AntennaId { get; set; }
        public string AntennaType { get; set; } = "";
        public string? Frequency { get; set; }
        public string DisplayName { get; set; } = "";
        public string? BrandId { get; set; }
    }

    public class MotorItem
    {
        public string? MotorId { get; set; }
        public string? DisplayName { get; set; }
        public int? KV { get; set; }
        public string? StatorSize { get; set; }
    }

    public class PropellerItem
    {
        public string? PropellerId { get; set; }
        public string? DisplayName { get; set; }
        public int? Blades { get; set; }
    }

    public class FlightControllerItem
    {
        public string? FlightControllerId { get; set; }
        public string? DisplayName { get; set; }
        public string? MCU { get; set; }
    }

    public class EscItem
    {
        public string? EscId { get; set; }
        public string? DisplayName { get; set; }
        public int? AmpRating { get; set; }
    }

    public class ManufacturerTypeItem
    {
        public string? TypeId { get; set; }
        public string DisplayName { get; set; } = "";
        public int SortOrder { get; set; }
    }

    public class RatingResultItem
    {
        public string? TargetId { get; set; }
        public int Score { get; set; }
        /// <summary>
        /// Score is a whole number while AverageScore is a double, so the two are not
        /// interchangeable without conversion.
        /// </summary>
        public double AverageScore { get; set; }
        public int TotalRatings { get; set; }
    }

    /// <summary>
    /// Frame type, frame structure and prop size are sent as byte CodeID values, not as the string
    /// ids that AircraftDto returns. Every member except HardwareId is nullable, so any of them can
    /// be left unset.
    /// </summary>
    public class SubmitAircraftRequest
    {
        public string? DroneTypeId { get; set; }
        public string HardwareId { get; set; } = "";
        public string? DisplayName { get; set; }
        public string? BrandId { get; set; }
        public byte? FrameTypeCodeID { get; set; }
        public byte? FrameStructureCodeID { get; set; }
        public byte? PropSizeCodeID { get; set; }
        public int? Weight { get; set; }
        public int? Blades { get; set; }
        public int? MotorKV { get; set; }
        /// <summary>
        /// An integer here, while MotorItem and DroneTypeMotorItem hold StatorSize as text, so
        /// values taken from those need converting.
        /// </summary>
        public int? StatorSize { get; set; }
        public string? FlightScenes { get; set; }
        public string? BatterySetting { get; set; }
        public string? FlightControllerId { get; set; }
        public string? FrameNameSlug { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? FirmwareType { get; set; }
        /// <summary>
        /// Nullable, unlike AircraftDto.IsPublished, so it can be left null.
        /// </summary>
        public bool? IsPublished { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Carries both the id and the slug for frame type and frame structure, alongside counters, an
    /// optional average score and created and updated timestamps.
    /// </summary>
    public class AircraftDto
    {
        public string AircraftId { get; set; } = "";
        public string? DeviceId { get; set; }
        public string? UserId { get; set; }
        public string? DroneTypeId { get; set; }
        public string? HardwareId { get; set; }
        public string? DisplayName { get; set; }
        public string? BrandId { get; set; }
        public string? FrameTypeId { get; set; }
        public string? FrameTypeSlug { get; set; }
        public string? FrameStructureId { get; set; }
        public string? FrameStructureSlug { get; set; }
        public string? PropSizeId { get; set; }
        public int? Weight { get; set; }
        public int? Blades { get; set; }
        public int? MotorKV { get; set; }
        public int? StatorSize { get; set; }
        public string? FlightScenes { get; set; }
        public string? BatterySetting { get; set; }
        public string? FlightControllerId { get; set; }
        public string? FrameNameSlug { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? FirmwareType { get; set; }
        public bool IsPublished { get; set; }
        public bool IsDeleted { get; set; }
        public int FlightCount { get; set; }
        public double? AvgScore { get; set; }
        public string? Note { get; set; }
        public int ConfigCount { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// Excluded from JSON in both directions, so after deserialization it is 0 until code
        /// assigns it.
        /// </summary>
        [JsonIgnore]
        public int SimilarityScore { get; set; }
    }

    /// <summary>
    /// Both constructors pass straight to Exception; the second keeps the underlying cause as
    /// InnerException.
    /// </summary>
    public class ClientLockedException : Exception
    {
        public ClientLockedException(string message) : base(message) { }
        public ClientLockedException(string message, Exception inner) : base(message, inner) { }
    }

    public class SyncPayload
    {
        /// <summary>
        /// Starts as an empty list, so a payload with no aircraft holds an empty collection rather
        /// than null.
        /// </summary>
        public List<SyncAircraftItem> Aircrafts { get; set; } = new();
    }

    /// <summary>
    /// Like SubmitAircraftRequest, it uses byte CodeIDs for frame type, frame structure and prop
    /// size. It also nests the aircraft's configs and blackbox logs, and both lists start empty.
    /// </summary>
    public class SyncAircraftItem
    {
        public string AircraftId { get; set; } = "";
        public string HardwareId { get; set; } = "";
        public string? DisplayName { get; set; }
        public string? DroneTypeId { get; set; }
        public string? BrandId { get; set; }
        public byte? FrameTypeCodeID { get; set; }
        public byte? FrameStructureCodeID { get; set; }
        public byte? PropSizeCodeID { get; set; }
        public int? Weight { get; set; }
        public int? Blades { get; set; }
        public int? MotorKV { get; set; }
        public int? StatorSize { get; set; }
        public string? FlightScenes { get; set; }
        public string? BatterySetting { get; set; }
        public string? FlightControllerId { get; set; }
        public string? FrameNameSlug { get; set; }
        public string? BoardName { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? FirmwareType { get; set; }
        public string? Note { get; set; }
        public List<SyncConfigItem> Configs { get; set; } = new();
        public List<SyncBlackboxItem> Blackboxes { get; set; } = new();
    }

    public class SyncConfigItem
    {
        public string ConfigId { get; set; } = "";
        public string? FileHash { get; set; }
        public long? FileSizeBytes { get; set; }
        public string? BoardName { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? FirmwareType { get; set; }
        public string? CraftName { get; set; }
        public string? PilotName { get; set; }
        public string? Summary { get; set; }
        public int UserScore { get; set; }
        public string? ScenesJson { get; set; }
        public string? SubjectiveTagsJson { get; set; }
        public string? FeatureTagsJson { get; set; }
        public string? ImportSource { get; set; }
        public string? Notes { get; set; }
        public DateTime UploadedAt { get; set; }
        /// <summary>
        /// The file contents travel inline as a string, so payload size grows with the file;
        /// FileHash and FileSizeBytes sit alongside it.
        /// </summary>
        public string? FileContentBase64 { get; set; }
    }

    public class SyncBlackboxItem
    {
        public string BlackBoxId { get; set; } = "";
        public string? BfConfigId { get; set; }
        public string? FileHash { get; set; }
        public long? FileSizeBytes { get; set; }
        public string? FileFormat { get; set; }
        public int? SampleRate { get; set; }
        public bool HasGPS { get; set; }
        public int? TotalDataPoints { get; set; }
        public double? DurationMs { get; set; }
        public double? MaxSpeed { get; set; }
        public double? AvgSpeed { get; set; }
        public double? MaxG { get; set; }
        public double? AvgG { get; set; }
        public string? SubjectiveTagsJson { get; set; }
        public string? ObjectiveTagsJson { get; set; }
        public int? UserScore { get; set; }
        public string? Notes { get; set; }
        public DateTime UploadedAt { get; set; }
        /// <summary>
        /// As with configs, the log contents travel inline in the payload next to FileHash and
        /// FileSizeBytes.
        /// </summary>
        public string? FileContentBase64 { get; set; }
    }

    public class SyncResultDto
    {
        public int AircraftsSynced { get; set; }
        public int ConfigsSynced { get; set; }
        public int BlackboxesSynced { get; set; }
        public string? Message { get; set; }
    }

    /// <summary>
    /// Each Typical*Id string can come with a matching nested object such as Motor, Propeller or
    /// FlightController. Every nested object is nullable, so check it before reading its members.
    /// </summary>
    public class DroneTypeFullItem
    {
        public string? DroneTypeId { get; set; }
        public string DisplayName { get; set; } = "";
        public string? FrameTypeId { get; set; }
        public string? FrameNameId { get; set; }
        public string? FrameStructureId { get; set; }
        public string? FlightScenesJson { get; set; }
        public string? PropSizeId { get; set; }
        public double Score { get; set; }
        public string? TypicalMotorId { get; set; }
        public string? TypicalPropellerId { get; set; }
        public string? TypicalFCId { get; set; }
        public string? TypicalEscId { get; set; }
        public string? TypicalBatteryId { get; set; }
        public string? TypicalVtxId { get; set; }
        public string? TypicalReceiverId { get; set; }
        public string? TypicalAntennaId { get; set; }
        public int? Weight { get; set; }
        public string? Description { get; set; }
        public int SortOrder { get; set; }
        public DroneTypeMotorItem? Motor { get; set; }
        public DroneTypePropellerItem? Propeller { get; set; }
        public DroneTypeFCItem? FlightController { get; set; }
        public DroneTypeEscItem? Esc { get; set; }
        public DroneTypeBatteryItem? Battery { get; set; }
        public DroneTypeVtxItem? Vtx { get; set; }
        public DroneTypeReceiverItem? Receiver { get; set; }
        public DroneTypeAntennaItem? Antenna { get; set; }
        public DroneTypeFrameNameItem? FrameName { get; set; }
        public DroneTypePropSizeItem? PropSize { get; set; }
    }

    public class DroneTypeMotorItem
    {
        public string? MotorId { get; set; }
        public int? KV { get; set; }
        public string? StatorSize { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypePropellerItem
    {
        public string? PropellerId { get; set; }
        public double? DiameterInch { get; set; }
        public double? Pitch { get; set; }
        public int? Blades { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypeFCItem
    {
        public string? FlightControllerId { get; set; }
        public bool IsAIO { get; set; }
        public string? FCType { get; set; }
        public int? GyroCount { get; set; }
        public bool HasBarometer { get; set; }
        public bool HasCompass { get; set; }
        public string? DisplayName { get; set; }
        /// <summary>
        /// Non-nullable with a "" default here, whereas FlightControllerItem.MCU is nullable.
        /// </summary>
        public string MCU { get; set; } = "";
    }

    public class DroneTypeEscItem
    {
        public string? EscId { get; set; }
        public int? MaxAmps { get; set; }
        public string? Protocol { get; set; }
        public bool Is4in1 { get; set; }
        public bool IsAIO { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypeBatteryItem
    {
        public string? BatteryId { get; set; }
        public string? DischargeRate { get; set; }
        public string CellCount { get; set; } = "";
        public string BatteryType { get; set; } = "LiPo";
        public int? BatteryCapacity { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypeVtxItem
    {
        public string? VtxId { get; set; }
        public string VtxType { get; set; } = "analog";
        public int? MaxPower { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypeReceiverItem
    {
        public string? ReceiverId { get; set; }
        public string ReceiverType { get; set; } = "";
        public string? Frequency { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypeAntennaItem
    {
        public string? AntennaId { get; set; }
        public string AntennaType { get; set; } = "";
        public string? Frequency { get; set; }
        public string? DisplayName { get; set; }
    }

    public class DroneTypeFrameNameItem
    {
        /// <summary>
        /// Non-nullable and "" by default, unlike the nullable FrameNameId on FrameNameItem and
        /// DroneTypeItem.
        /// </summary>
        public string FrameNameId { get; set; } = "";
        public string Slug { get; set; } = "";
        public double Score { get; set; }
        public int? UsedCount { get; set; }
        public string DisplayName { get; set; } = "";
    }

    public class DroneTypePropSizeItem
    {
        public string? PropSizeId { get; set; }
        public double PropSizeInch { get; set; }
        public int? TypicalWheelbase { get; set; }
        public string DisplayName { get; set; } = "";
    }

    public class ConfigMatchResponseDto
    {
        public int TotalCandidates { get; set; }
        public int TotalMatched { get; set; }
        public string? Message { get; set; }
        public List<MatchedConfigItemDto> Items { get; set; } = new();
        /// <summary>
        /// The duration is carried as text, not as a TimeSpan or a number, and Items starts empty.
        /// </summary>
        public string Duration { get; set; } = "";
    }

    public class MatchedConfigItemDto
    {
        public string ConfigId { get; set; } = "";
        /// <summary>
        /// Similarity is a float while ConfigScore is a double.
        /// </summary>
        public float Similarity { get; set; }
        public double ConfigScore { get; set; }
        public string? CraftName { get; set; }
        public string? PilotName { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? BoardName { get; set; }
        public string? Summary { get; set; }
        public string? Source { get; set; }
    }

    public class FlightControllerEnsureResult
    {
        public bool IsNew { get; set; }
        public string FlightControllerId { get; set; } = "";
    }

    public class AIModelDto
    {
        public string ModelId { get; set; } = "";
        public string Name { get; set; } = "";
        public string ModelType { get; set; } = "";
        public string? Description { get; set; }
        public string? Version { get; set; }
        public string? ModelUrl { get; set; }
        /// <summary>
        /// The values are typed as object, so System.Text.Json fills them with JsonElement
        /// instances rather than strings or numbers; read them through JsonElement.
        /// </summary>
        public Dictionary<string, object>? Metadata { get; set; }
        public double? Accuracy { get; set; }
        public int? TrainingSamples { get; set; }
        public long FileSize { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class PagedResult<T>
    {
        /// <summary>
        /// Items starts empty. Total, Page and PageSize are only carried values, and nothing here
        /// checks that Items.Count agrees with PageSize.
        /// </summary>
        public List<T> Items { get; set; } = new();
        public int Total { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    public class BfConfigDto
    {
        public string ConfigId { get; set; } = "";
        public string? AircraftId { get; set; }
        public string? DeviceId { get; set; }
        public long FileSizeBytes { get; set; }
        public string? FileHash { get; set; }
        public string? FirmwareVersion { get; set; }
        public string? FirmwareType { get; set; }
        public string? BoardName { get; set; }
        public string? CraftName { get; set; }
        public string? PilotName { get; set; }
        public string? Summary { get; set; }
        /// <summary>
        /// Nullable, so a config can have no score at all.
        /// </summary>
        public double? Score { get; set; }
        public string? ScenesJson { get; set; }
        public string? SubjectiveTagsJson { get; set; }
        public string? FeatureTagsJson { get; set; }
        public string? ImportSource { get; set; }
        public bool IsUsedForTraining { get; set; }
        public bool IsPublished { get; set; }
        public string? Notes { get; set; }
        public DateTime UploadedAt { get; set; }
    }

    public class DroneTypeDto
    {
        public string DroneTypeId { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string? BrandId { get; set; }
        public double Score { get; set; }
        public int TotalRatings { get; set; }
    }

    public class FrameNameDto
    {
        public string FrameNameId { get; set; } = "";
        public string Slug { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public double Score { get; set; }
    }

    // 当前终端绑定的用户信息
    public class UserInfoResult
    {
        public bool IsLoggedIn { get; set; }
        /// <summary>
        /// Nullable, so it can be null whether or not IsLoggedIn is set.
        /// </summary>
        public string? UserId { get; set; }
    }

    // 登录/注册结果
    public class LoginResult
    {
        public string UserId { get; set; } = "";
        public string UserName { get; set; } = "";
        public string DisplayName { get; set; } = "";
    }

    // 用户统计：本终端 / 全部终端的数据量及其它终端
    public class UserStatsResult
    {
        public int AircraftCount { get; set; }
        public int ConfigCount { get; set; }
        public int BlackboxCount { get; set; }
        public int OtherDeviceCount { get; set; }
        public List<string> OtherDeviceNames { get; set; } = new();
        /// <summary>
        /// OtherDeviceNames and OtherDeviceIds are separate lists, and nothing here keeps their
        /// lengths or order in step with each other or with OtherDeviceCount.
        /// </summary>
        public List<string> OtherDeviceIds { get; set; } = new();
        public int AllAircraftCount { get; set; }
        public int AllConfigCount { get; set; }
        public int AllBlackboxCount { get; set; }
    }

    // 飞机关联检查结果：本地飞机中已关联到当前用户的部分
    public class AircraftLinkResult
    {
        public int Total { get; set; }
        public int Linked { get; set; }
        /// <summary>
        /// Starts empty; nothing here ties its length to Linked or Total.
        /// </summary>
        public List<string> LinkedAircraftIds { get; set; } = new();
    }

    // 请求体
    public record LoginRequest(string UserName, string Password);
    /// <summary>
    /// Positional records: each parameter becomes an init-only property with value equality, and
    /// System.Text.Json binds incoming JSON to the constructor parameters by name.
    /// </summary>
    public record RegisterRequest(string UserName, string DisplayName, string Password);
    public record UpdateProfileRequest(string DisplayName);
    public record ChangePasswordRequest(string OldPassword, string NewPassword);
    /// <summary>
    /// BoardName is required by the constructor while McuType may be null.
    /// </summary>
    public record EnsureFlightControllerRequest(string BoardName, string? McuType);
    /// <summary>
    /// Score is a plain int, and no range is enforced here.
    /// </summary>
    public record RatingRequest(string TargetId, int Score);
}
