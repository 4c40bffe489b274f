/*
 * Wraps the server's JSON-over-HTTP API. Each public method builds a path, with a query string
 * from Url for GET and DELETE, and calls GetAsync, PostAsync or the raw SendAsync. The raw
 * SendAsync adds the client id, app name and version headers, serializes any body, and returns the
 * response text, throwing on transport or HTTP errors. SendAsync<T> then deserializes that text
 * into the ApiResult envelope. Dictionary lists go through DictionaryCacheService under a per-list
 * key, while the download and rating helpers turn unsuccessful envelopes into null or 0.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace GardeTro.Comm.Client;

/// <summary>
/// 服务端接口客户端：JSON over HTTP，地址见 ServiceApiRoutes。
/// 业务失败返回 Success=false 及服务端消息；网络或 HTTP 错误直接抛出，由调用方捕获。
/// </summary>
public class ServiceApiClient
{
    // All instances share one HttpClient, so the many short-lived clients reuse connections.
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Web defaults write camelCase property names and match incoming names without regard to case,
    /// which fits the {success, message, data} envelope.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _appName;
    private readonly string _version;
    /// <summary>
    /// Read once per instance, so a later change to GARDETRO_SERVER only affects clients created
    /// afterwards.
    /// </summary>
    private readonly string _baseAddress = ServiceApiRoutes.ServerBaseAddress;

    public ServiceApiClient(string appName, string version)
    {
        _appName = appName;
        _version = version;
    }

    #region 终端与用户
    /// <summary>
    /// 终端许可检查：被锁定时抛出 ClientLockedException(服务端消息)
    /// </summary>
    public async Task CheckClientIsLockAsync(Guid clientId)
    {
        // Transport and HTTP errors from SendAsync propagate as HttpRequestException rather than
        // being turned into a lock result.
        var result = await GetAsync<ClientLockCheckResult>(Url(ServiceApiRoutes.ClientLock, ("clientId", clientId)));
        // Checked before Success, so a locked answer raises ClientLockedException even when the
        // envelope also reports failure.
        if (result?.Data?.IsLock == true)
            throw new ClientLockedException(result.Message ?? "");
        // Only an explicit "not locked" answer lets the program start.
        if (result?.Success != true || result.Data == null)
            throw new InvalidOperationException(result?.Message ?? "终端许可检查失败");
    }

    public Task<ApiResult<UserInfoResult>?> GetMyUserInfoAsync()
        => GetAsync<UserInfoResult>(ServiceApiRoutes.UserMe);

    public Task<ApiResult<LoginResult>?> LoginAsync(string userName, string password)
        => PostAsync<LoginResult>(ServiceApiRoutes.Login, new LoginRequest(userName, password));

    public Task<ApiResult<LoginResult>?> RegisterAsync(string userName, string displayName, string password)
        => PostAsync<LoginResult>(ServiceApiRoutes.Register, new RegisterRequest(userName, displayName, password));

    public Task<ApiResult<object>?> UpdateProfileAsync(string displayName)
        => PostAsync<object>(ServiceApiRoutes.UpdateProfile, new UpdateProfileRequest(displayName));

    public Task<ApiResult<object>?> ChangePasswordAsync(string oldPassword, string newPassword)
        => PostAsync<object>(ServiceApiRoutes.ChangePassword, new ChangePasswordRequest(oldPassword, newPassword));

    /// <summary>
    /// A null body means the POST carries no content at all.
    /// </summary>
    public Task<ApiResult<object>?> UnbindDeviceAsync()
        => PostAsync<object>(ServiceApiRoutes.UnbindDevice, null);

    public Task<ApiResult<UserStatsResult>?> GetUserStatsAsync()
        => GetAsync<UserStatsResult>(ServiceApiRoutes.UserStats);
    #endregion

    #region 飞机、漫游与同步
    /// <summary>
    /// The list is serialized as a bare JSON array, e.g. ["a1","a2"].
    /// </summary>
    public Task<ApiResult<AircraftLinkResult>?> CheckAircraftsAsync(List<string> aircraftIds)
        => PostAsync<AircraftLinkResult>(ServiceApiRoutes.CheckAircrafts, aircraftIds);

    public Task<ApiResult<object>?> ClaimAircraftsAsync(List<string> aircraftIds)
        => PostAsync<object>(ServiceApiRoutes.ClaimAircrafts, aircraftIds);

    /// <summary>
    /// The response text is discarded and the envelope is never inspected, so only transport and
    /// HTTP errors reach the caller.
    /// </summary>
    public Task DeleteAircraftAsync(string aircraftId)
        => SendAsync(HttpMethod.Delete, Url(ServiceApiRoutes.DeleteAircraft, ("aircraftId", aircraftId)), null);

    /// <summary>
    /// 漫游数据：返回服务端原始 JSON 信封，由调用方解析
    /// </summary>
    public Task<string> GetRoamingDataRawAsync(bool ownDeviceOnly)
        => SendAsync(HttpMethod.Get, Url(ServiceApiRoutes.Roaming, ("ownDeviceOnly", ownDeviceOnly)), null);

    public async Task<string?> DownloadConfigTextAsync(string configId)
    {
        var result = await GetAsync<string>(Url(ServiceApiRoutes.ConfigText, ("configId", configId)));
        // Null when the response is JSON null or Success is not true; Data can still be null on
        // success.
        return result?.Success == true ? result.Data : null;
    }

    public async Task<byte[]?> DownloadBlackboxDataAsync(string blackBoxId)
    {
        // System.Text.Json reads byte[] from a Base64 string, which is the form the blackbox data
        // arrives in.
        var result = await GetAsync<byte[]>(Url(ServiceApiRoutes.BlackboxData, ("blackBoxId", blackBoxId)));
        return result?.Success == true ? result.Data : null;
    }

    public Task<ApiResult<SyncResultDto>?> SyncBatchAsync(SyncPayload payload)
        => PostAsync<SyncResultDto>(ServiceApiRoutes.SyncBatch, payload);

    /// <summary>
    /// Url drops null parameters: keyword null, page 2 and pageSize 20 give MyAircrafts +
    /// "?page=2&amp;pageSize=20".
    /// </summary>
    public Task<ApiResult<PagedResult<AircraftDto>>?> QueryMyAircraftsAsync(string? keyword, int page, int pageSize)
        => GetAsync<PagedResult<AircraftDto>>(Url(ServiceApiRoutes.MyAircrafts, ("keyword", keyword), ("page", page), ("pageSize", pageSize)));

    public Task<ApiResult<PagedResult<BfConfigDto>>?> QueryMyConfigsAsync(string? aircraftId, string? keyword, int page, int pageSize)
        => GetAsync<PagedResult<BfConfigDto>>(Url(ServiceApiRoutes.MyConfigs, ("aircraftId", aircraftId), ("keyword", keyword), ("page", page), ("pageSize", pageSize)));

    public Task<ApiResult<List<DroneTypeDto>>?> QueryDroneTypesAsync()
        => GetAsync<List<DroneTypeDto>>(ServiceApiRoutes.DroneTypeScores);

    public Task<ApiResult<List<FrameNameDto>>?> QueryFrameNamesAsync()
        => GetAsync<List<FrameNameDto>>(ServiceApiRoutes.FrameNameScores);
    #endregion

    #region 字典（带本地缓存）
    /// <summary>
    /// Each dictionary list has a fixed cache key; Brands is the only one whose key varies with a
    /// parameter.
    /// </summary>
    public Task<ApiResult<List<DroneTypeItem>>?> GetDroneTypesCachedAsync() => Cached<DroneTypeItem>("drone-types", ServiceApiRoutes.DroneTypes);

    /// <summary>
    /// The filter is part of the key, so each manufacturer type is cached separately; with
    /// mfrTypeId null the key is "brands_" and the URL ends in a bare "?".
    /// </summary>
    public Task<ApiResult<List<BrandItem>>?> GetBrandsCachedAsync(string? mfrTypeId = null)
        => Cached<BrandItem>("brands_" + mfrTypeId, Url(ServiceApiRoutes.Brands, ("mfrTypeId", mfrTypeId)));

    public Task<ApiResult<List<FrameTypeItem>>?> GetFrameTypesCachedAsync() => Cached<FrameTypeItem>("frame-types", ServiceApiRoutes.FrameTypes);
    public Task<ApiResult<List<FrameStructureItem>>?> GetFrameStructuresCachedAsync() => Cached<FrameStructureItem>("frame-structures", ServiceApiRoutes.FrameStructures);
    public Task<ApiResult<List<PropSizeItem>>?> GetPropSizesCachedAsync() => Cached<PropSizeItem>("prop-sizes", ServiceApiRoutes.PropSizes);
    public Task<ApiResult<List<FrameNameItem>>?> GetFrameNamesCachedAsync() => Cached<FrameNameItem>("frame-names", ServiceApiRoutes.FrameNames);
    public Task<ApiResult<List<FlightSceneItem>>?> GetScenesCachedAsync() => Cached<FlightSceneItem>("scenes", ServiceApiRoutes.Scenes);
    public Task<ApiResult<List<BatteryItem>>?> GetBatteriesCachedAsync() => Cached<BatteryItem>("batteries", ServiceApiRoutes.Batteries);
    public Task<ApiResult<List<VtxItem>>?> GetVtxCachedAsync() => Cached<VtxItem>("vtx", ServiceApiRoutes.Vtx);
    public Task<ApiResult<List<ReceiverItem>>?> GetReceiversCachedAsync() => Cached<ReceiverItem>("receivers", ServiceApiRoutes.Receivers);
    public Task<ApiResult<List<AntennaItem>>?> GetAntennasCachedAsync() => Cached<AntennaItem>("antennas", ServiceApiRoutes.Antennas);
    public Task<ApiResult<List<FeatureTagItem>>?> GetFeatureTagsCachedAsync() => Cached<FeatureTagItem>("feature-tags", ServiceApiRoutes.FeatureTags);
    public Task<ApiResult<List<SubjectiveTagItem>>?> GetSubjectiveTagsCachedAsync() => Cached<SubjectiveTagItem>("subjective-tags", ServiceApiRoutes.SubjectiveTags);
    public Task<ApiResult<List<ObjectiveTagItem>>?> GetObjectiveTagsCachedAsync() => Cached<ObjectiveTagItem>("objective-tags", ServiceApiRoutes.ObjectiveTags);

    /// <summary>
    /// Motors and propellers skip DictionaryCacheService, so every call goes to the server.
    /// </summary>
    public Task<ApiResult<List<MotorItem>>?> GetMotorsAsync() => GetAsync<List<MotorItem>>(ServiceApiRoutes.Motors);
    public Task<ApiResult<List<PropellerItem>>?> GetPropellersAsync() => GetAsync<List<PropellerItem>>(ServiceApiRoutes.Propellers);
    #endregion

    #region 飞控与评分
    /// <summary>
    /// A null mcuType is still sent, as JSON null, because the Web defaults do not omit null
    /// properties.
    /// </summary>
    public Task<ApiResult<FlightControllerEnsureResult>?> EnsureFlightControllerAsync(string boardName, string? mcuType)
        => PostAsync<FlightControllerEnsureResult>(ServiceApiRoutes.EnsureFlightController, new EnsureFlightControllerRequest(boardName, mcuType));

    public Task<double> GetMyFrameNameRatingAsync(string slug) => GetMyRatingAsync(ServiceApiRoutes.FrameNameRating, slug);
    public Task<double> GetMyDroneTypeRatingAsync(string droneTypeId) => GetMyRatingAsync(ServiceApiRoutes.DroneTypeRating, droneTypeId);

    public Task<ApiResult<RatingResultItem>?> RateFrameNameAsync(string slug, int score)
        => PostAsync<RatingResultItem>(ServiceApiRoutes.FrameNameRating, new RatingRequest(slug, score));

    public Task<ApiResult<RatingResultItem>?> RateDroneTypeAsync(string droneTypeId, int score)
        => PostAsync<RatingResultItem>(ServiceApiRoutes.DroneTypeRating, new RatingRequest(droneTypeId, score));

    private async Task<double> GetMyRatingAsync(string route, string targetId)
    {
        var result = await GetAsync<double>(Url(route, ("targetId", targetId)));
        // A null or unsuccessful envelope yields 0 instead of throwing.
        return result?.Success == true ? result.Data : 0;
    }
    #endregion

    #region HTTP
    /// <summary>
    /// Hands the cache service the key and a delegate that performs the GET; when, and whether, the
    /// request runs is decided by DictionaryCacheService.
    /// </summary>
    private Task<ApiResult<List<T>>?> Cached<T>(string cacheKey, string pathAndQuery) where T : class
        => DictionaryCacheService.GetOrFetchAsync(cacheKey, () => GetAsync<List<T>>(pathAndQuery));

    private Task<ApiResult<T>?> GetAsync<T>(string pathAndQuery) => SendAsync<T>(HttpMethod.Get, pathAndQuery, null);

    private Task<ApiResult<T>?> PostAsync<T>(string path, object? body) => SendAsync<T>(HttpMethod.Post, path, body);

    /// <summary>
    /// A body of JSON null deserializes to null, hence the nullable result; an empty or malformed
    /// body throws JsonException.
    /// </summary>
    private async Task<ApiResult<T>?> SendAsync<T>(HttpMethod method, string pathAndQuery, object? body)
        => JsonSerializer.Deserialize<ApiResult<T>>(await SendAsync(method, pathAndQuery, body), JsonOptions);

    /// <summary>
    /// 发送请求并返回响应正文；连接失败或 HTTP 错误状态抛出 HttpRequestException
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string pathAndQuery, object? body)
    {
        // The base address has no trailing slash and every route starts with "/", so they join as
        // base + "/api/user/me".
        using var request = new HttpRequestMessage(method, _baseAddress + pathAndQuery);
        // The "D" format writes the Guid as 32 hex digits in hyphenated groups; the id is read
        // from LocalUserContext on every request.
        request.Headers.Add(ServiceApiRoutes.ClientIdHeader, LocalUserContext.ClientId.ToString("D"));
        request.Headers.Add(ServiceApiRoutes.AppNameHeader, _appName);
        request.Headers.Add(ServiceApiRoutes.AppVersionHeader, _version);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, body.GetType(), JsonOptions), Encoding.UTF8, "application/json");

        // No cancellation token is passed; a hung request is bounded by the shared HttpClient's
        // default 100-second timeout.
        using var response = await Http.SendAsync(request);
        // A non-2xx status throws HttpRequestException before the body is read, so the server's
        // envelope message for such responses is not returned.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// 路径加查询字符串；值为 null 的参数不发送，布尔值写作 true/false
    /// </summary>
    private static string Url(string path, params (string Name, object? Value)[] query)
        => path + "?" + string.Join("&", query.Where(q => q.Value != null)
            .Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value is bool b ? (b ? "true" : "false") : Convert.ToString(q.Value, CultureInfo.InvariantCulture)!)));
    #endregion
}
