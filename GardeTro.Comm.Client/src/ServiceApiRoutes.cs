/*
 * Holds the server address and every API path as constants. ServerBaseAddress re-reads
 * GARDETRO_SERVER on each access. ServiceApiClient appends these paths to it, sends the three
 * header names on every request, and caches the catalog lists except motors and propellers.
 */
namespace GardeTro.Comm.Client;

/// <summary>
/// 服务端地址与全部接口路径。ServiceApiClient 按这里的路径发请求，服务端按同样的路径提供。
/// 参数：GET/DELETE 走查询字符串（名称见各路径注释），POST 走 JSON 请求体（camelCase）。
/// 响应均为 ApiResult&lt;T&gt; 信封 {success, message, data}。
/// </summary>
public static class ServiceApiRoutes
{
    /// <summary>
    /// Used whenever GARDETRO_SERVER is unset, empty or only whitespace; it already has no trailing
    /// slash.
    /// </summary>
    public const string DefaultServer = "https://www.diag-vendor.example";

    /// <summary>
    /// 服务端根地址：环境变量 GARDETRO_SERVER 有值时用它，否则用 DefaultServer（末尾不带 /）
    /// </summary>
    public static string ServerBaseAddress
    {
        get
        {
            var server = Environment.GetEnvironmentVariable("GARDETRO_SERVER");
            // Every trailing "/" is removed because each route begins with "/"; a value ending in
            // "/" would otherwise produce "//api/..." when joined.
            return (string.IsNullOrWhiteSpace(server) ? DefaultServer : server).TrimEnd('/');
        }
    }

    // 每个请求都带的终端与应用标识
    public const string ClientIdHeader = "X-Client-Id";
    /// <summary>
    /// This header and AppVersionHeader carry the appName and version passed to ServiceApiClient's
    /// constructor.
    /// </summary>
    public const string AppNameHeader = "X-App-Name";
    public const string AppVersionHeader = "X-App-Version";

    // 终端许可 — ?clientId=，data: {clientId, isLock}
    public const string ClientLock = "/api/client/lock";

    // 用户与终端绑定
    public const string UserMe = "/api/user/me";
    public const string Login = "/api/user/login";                // LoginRequest
    public const string Register = "/api/user/register";          // RegisterRequest
    public const string UpdateProfile = "/api/user/profile";      // UpdateProfileRequest
    public const string ChangePassword = "/api/user/password";    // ChangePasswordRequest
    /// <summary>
    /// Posted with no request body.
    /// </summary>
    public const string UnbindDevice = "/api/user/unbind";
    public const string UserStats = "/api/user/stats";

    // 飞机关联、漫游与下载
    public const string CheckAircrafts = "/api/aircrafts/check";  // 请求体：飞机 ID 数组
    public const string ClaimAircrafts = "/api/aircrafts/claim";  // 请求体：飞机 ID 数组
    /// <summary>
    /// Same base path as the other aircraft routes; ServiceApiClient calls it with DELETE.
    /// </summary>
    public const string DeleteAircraft = "/api/aircrafts";        // DELETE ?aircraftId=
    public const string MyAircrafts = "/api/aircrafts/mine";      // ?keyword=&page=&pageSize=
    public const string MyConfigs = "/api/configs/mine";          // ?aircraftId=&keyword=&page=&pageSize=
    public const string Roaming = "/api/userdata/roaming";        // ?ownDeviceOnly=
    /// <summary>
    /// ServiceApiClient reads data as a plain string and returns null unless success is true.
    /// </summary>
    public const string ConfigText = "/api/userdata/config";      // ?configId=，data: CLI 文本
    /// <summary>
    /// ServiceApiClient lets System.Text.Json decode the Base64 into byte[].
    /// </summary>
    public const string BlackboxData = "/api/userdata/blackbox";  // ?blackBoxId=，data: Base64 字节
    public const string SyncBatch = "/api/sync/batch";            // SyncPayload

    // 评分汇总
    public const string DroneTypeScores = "/api/scores/drone-types";
    /// <summary>
    /// The score lists are fetched directly, without DictionaryCacheService.
    /// </summary>
    public const string FrameNameScores = "/api/scores/frame-names";

    // 字典（客户端经 DictionaryCacheService 缓存）
    public const string DroneTypes = "/api/catalog/drone-types";
    public const string Brands = "/api/catalog/brands";          // ?mfrTypeId=
    public const string FrameTypes = "/api/catalog/frame-types";
    public const string FrameStructures = "/api/catalog/frame-structures";
    public const string PropSizes = "/api/catalog/prop-sizes";
    public const string FrameNames = "/api/catalog/frame-names";
    public const string Scenes = "/api/catalog/scenes";
    public const string Batteries = "/api/catalog/batteries";
    public const string Vtx = "/api/catalog/vtx";
    public const string Receivers = "/api/catalog/receivers";
    public const string Antennas = "/api/catalog/antennas";
    /// <summary>
    /// Motors and Propellers are the two catalog routes ServiceApiClient fetches without the cache.
    /// </summary>
    public const string Motors = "/api/catalog/motors";
    public const string Propellers = "/api/catalog/propellers";
    public const string FeatureTags = "/api/catalog/feature-tags";
    public const string SubjectiveTags = "/api/catalog/subjective-tags";
    public const string ObjectiveTags = "/api/catalog/objective-tags";

    // 飞控
    public const string EnsureFlightController = "/api/flight-controllers/ensure"; // EnsureFlightControllerRequest

    // 评分 — GET ?targetId= 取本人评分（data: double），POST RatingRequest 提交
    public const string FrameNameRating = "/api/ratings/frame-name";
    /// <summary>
    /// ServiceApiClient uses each rating route for both the GET and the POST.
    /// </summary>
    public const string DroneTypeRating = "/api/ratings/drone-type";
}
