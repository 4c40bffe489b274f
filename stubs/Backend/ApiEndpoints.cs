// STAND-IN routes of the backend stand-in (see Program.cs): every path ServiceApiClient calls, at the
// paths of ServiceApiRoutes and in the DTOs of 005, answered from Store. The device lock (licence
// check) always refuses: every terminal is reported locked, whatever the request carries.
using GardeTro.Comm.Client;
using Microsoft.AspNetCore.Mvc;

public static class ApiEndpoints
{
    public static void MapApi(this WebApplication app)
    {
        var store = new Store(Path.Combine(AppContext.BaseDirectory, "catalog.json"));
        static string Client(HttpRequest req) => req.Headers[ServiceApiRoutes.ClientIdHeader].ToString();

        // 终端许可：永远锁定
        app.MapGet(ServiceApiRoutes.ClientLock, (string? clientId, HttpRequest req) =>
        {
            var id = string.IsNullOrEmpty(clientId) ? Client(req) : clientId;
            return Store.Ok<object>(new { clientId = id, isLock = true }, $"终端 {id} 未获许可，已被锁定，请联系管理员");
        });

        // 用户与终端绑定
        app.MapGet(ServiceApiRoutes.UserMe, (HttpRequest req) =>
        {
            var userId = store.BoundUser(Client(req));
            return Store.Ok(new UserInfoResult { IsLoggedIn = userId != null, UserId = userId });
        });
        app.MapPost(ServiceApiRoutes.Login, (LoginRequest body, HttpRequest req) => store.Login(Client(req), body));
        app.MapPost(ServiceApiRoutes.Register, (RegisterRequest body, HttpRequest req) => store.Register(Client(req), body));
        app.MapPost(ServiceApiRoutes.UpdateProfile, (UpdateProfileRequest body, HttpRequest req) => store.UpdateProfile(Client(req), body));
        app.MapPost(ServiceApiRoutes.ChangePassword, (ChangePasswordRequest body, HttpRequest req) => store.ChangePassword(Client(req), body));
        app.MapPost(ServiceApiRoutes.UnbindDevice, (HttpRequest req) => store.Unbind(Client(req)));
        app.MapGet(ServiceApiRoutes.UserStats, (HttpRequest req) => store.Stats(Client(req)));

        // 飞机关联、漫游与下载
        app.MapPost(ServiceApiRoutes.CheckAircrafts, ([FromBody] List<string> ids, HttpRequest req) => store.CheckAircrafts(Client(req), ids));
        app.MapPost(ServiceApiRoutes.ClaimAircrafts, ([FromBody] List<string> ids, HttpRequest req) => store.ClaimAircrafts(Client(req), ids));
        app.MapDelete(ServiceApiRoutes.DeleteAircraft, (string aircraftId, HttpRequest req) => store.DeleteAircraft(Client(req), aircraftId));
        app.MapGet(ServiceApiRoutes.MyAircrafts, (string? keyword, int? page, int? pageSize, HttpRequest req)
            => store.MyAircrafts(Client(req), keyword, page ?? 1, pageSize ?? 20));
        app.MapGet(ServiceApiRoutes.MyConfigs, (string? aircraftId, string? keyword, int? page, int? pageSize, HttpRequest req)
            => store.MyConfigs(Client(req), aircraftId, keyword, page ?? 1, pageSize ?? 20));
        app.MapGet(ServiceApiRoutes.Roaming, (bool? ownDeviceOnly, HttpRequest req) => store.Roaming(Client(req), ownDeviceOnly == true));
        app.MapGet(ServiceApiRoutes.ConfigText, (string configId, HttpRequest req) => store.ConfigText(Client(req), configId));
        app.MapGet(ServiceApiRoutes.BlackboxData, (string blackBoxId, HttpRequest req) => store.BlackboxData(Client(req), blackBoxId));
        app.MapPost(ServiceApiRoutes.SyncBatch, (SyncPayload body, HttpRequest req) => store.Sync(Client(req), body));

        // 评分汇总与评分
        app.MapGet(ServiceApiRoutes.DroneTypeScores, () => store.DroneTypeScores());
        app.MapGet(ServiceApiRoutes.FrameNameScores, () => store.FrameNameScores());
        app.MapPost(ServiceApiRoutes.FrameNameRating, (RatingRequest body, HttpRequest req) => store.Rate(Client(req), Store.FrameNameKind, body));
        app.MapPost(ServiceApiRoutes.DroneTypeRating, (RatingRequest body, HttpRequest req) => store.Rate(Client(req), Store.DroneTypeKind, body));
        app.MapGet(ServiceApiRoutes.FrameNameRating, (string targetId, HttpRequest req) => store.MyRating(Client(req), Store.FrameNameKind, targetId));
        app.MapGet(ServiceApiRoutes.DroneTypeRating, (string targetId, HttpRequest req) => store.MyRating(Client(req), Store.DroneTypeKind, targetId));

        // 字典
        var rows = store.Rows;
        app.MapGet(ServiceApiRoutes.DroneTypes, () => store.DroneTypes());
        app.MapGet(ServiceApiRoutes.FrameNames, () => store.FrameNames());
        app.MapGet(ServiceApiRoutes.Brands, (string? mfrTypeId) => Store.Ok(store.Brands(mfrTypeId)));
        app.MapGet(ServiceApiRoutes.FrameTypes, () => Store.Ok(rows.FrameTypes));
        app.MapGet(ServiceApiRoutes.FrameStructures, () => Store.Ok(rows.FrameStructures));
        app.MapGet(ServiceApiRoutes.PropSizes, () => Store.Ok(rows.PropSizes));
        app.MapGet(ServiceApiRoutes.Scenes, () => Store.Ok(rows.Scenes));
        app.MapGet(ServiceApiRoutes.Batteries, () => Store.Ok(rows.Batteries));
        app.MapGet(ServiceApiRoutes.Vtx, () => Store.Ok(rows.Vtx));
        app.MapGet(ServiceApiRoutes.Receivers, () => Store.Ok(rows.Receivers));
        app.MapGet(ServiceApiRoutes.Antennas, () => Store.Ok(rows.Antennas));
        app.MapGet(ServiceApiRoutes.Motors, () => Store.Ok(rows.Motors));
        app.MapGet(ServiceApiRoutes.Propellers, () => Store.Ok(rows.Propellers));
        app.MapGet(ServiceApiRoutes.FeatureTags, () => Store.Ok(rows.FeatureTags));
        app.MapGet(ServiceApiRoutes.SubjectiveTags, () => Store.Ok(rows.SubjectiveTags));
        app.MapGet(ServiceApiRoutes.ObjectiveTags, () => Store.Ok(rows.ObjectiveTags));

        // 飞控
        app.MapPost(ServiceApiRoutes.EnsureFlightController, (EnsureFlightControllerRequest body) => store.EnsureFlightController(body));
    }
}
