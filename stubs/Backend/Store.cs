// STAND-IN store of the backend stand-in (see Program.cs). Not the real service's database: users,
// terminal bindings, what each terminal uploads, flight controllers and ratings live in memory for
// the life of the process; catalog rows come from catalog.json beside the program. Every answer is
// computed here from the request and this store. The terminal is the X-Client-Id header; a
// terminal is bound to the user who last logged in or registered on it, until it is unbound.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GardeTro.Comm.Client;

public sealed class Store
{
    public sealed class Catalog
    {
        public List<DroneTypeItem> DroneTypes { get; set; } = new();
        /// <summary>Brands by manufacturer type id (the mfrTypeId query).</summary>
        public Dictionary<string, List<BrandItem>> Brands { get; set; } = new();
        public List<FrameTypeItem> FrameTypes { get; set; } = new();
        public List<FrameStructureItem> FrameStructures { get; set; } = new();
        public List<PropSizeItem> PropSizes { get; set; } = new();
        public List<FrameNameItem> FrameNames { get; set; } = new();
        public List<FlightSceneItem> Scenes { get; set; } = new();
        public List<BatteryItem> Batteries { get; set; } = new();
        public List<VtxItem> Vtx { get; set; } = new();
        public List<ReceiverItem> Receivers { get; set; } = new();
        public List<AntennaItem> Antennas { get; set; } = new();
        public List<MotorItem> Motors { get; set; } = new();
        public List<PropellerItem> Propellers { get; set; } = new();
        public List<FeatureTagItem> FeatureTags { get; set; } = new();
        public List<SubjectiveTagItem> SubjectiveTags { get; set; } = new();
        public List<ObjectiveTagItem> ObjectiveTags { get; set; } = new();
    }

    private sealed class User
    {
        public string UserId = Guid.NewGuid().ToString();
        public string UserName = "";
        public string DisplayName = "";
        public byte[] Salt = RandomNumberGenerator.GetBytes(16);
        public byte[] Hash = [];
    }

    private sealed class Config
    {
        public BfConfigDto Dto = new();
        public byte[]? File;
    }

    private sealed class Blackbox
    {
        public SyncBlackboxItem Item = new();
        public string AircraftId = "";
        public string DeviceId = "";
        public byte[]? File;
    }

    public const string FrameNameKind = "frame-name";
    public const string DroneTypeKind = "drone-type";

    public readonly Catalog Rows;
    private readonly object _gate = new();
    private readonly List<User> _users = new();
    private readonly Dictionary<string, string> _bindings = new();                 // 终端 → 用户
    private readonly Dictionary<string, AircraftDto> _aircrafts = new();
    private readonly Dictionary<string, Config> _configs = new();
    private readonly Dictionary<string, Blackbox> _blackboxes = new();
    private readonly Dictionary<string, (string Id, string? Mcu)> _flightControllers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Kind, string Target, string User), int> _ratings = new();

    public Store(string catalogPath)
    {
        Rows = JsonSerializer.Deserialize<Catalog>(File.ReadAllText(catalogPath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }

    #region 用户与终端
    public string? BoundUser(string clientId)
    {
        lock (_gate) return _bindings.GetValueOrDefault(clientId);
    }

    public ApiResult<LoginResult> Login(string clientId, LoginRequest req)
    {
        lock (_gate)
        {
            var user = _users.FirstOrDefault(u => string.Equals(u.UserName, req.UserName, StringComparison.OrdinalIgnoreCase));
            if (user == null || !PasswordMatches(user, req.Password))
                return Fail<LoginResult>("用户名或密码错误");
            if (_bindings.TryGetValue(clientId, out var bound) && bound != user.UserId)
                return Fail<LoginResult>("该终端已绑定到其他用户，不允许切换用户登录");
            _bindings[clientId] = user.UserId;
            return Ok(Session(user), "登录成功");
        }
    }

    public ApiResult<LoginResult> Register(string clientId, RegisterRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.UserName) || string.IsNullOrEmpty(req.Password))
            return Fail<LoginResult>("用户名和密码不能为空");
        lock (_gate)
        {
            if (_users.Any(u => string.Equals(u.UserName, req.UserName, StringComparison.OrdinalIgnoreCase)))
                return Fail<LoginResult>("用户名已存在");
            if (_bindings.ContainsKey(clientId))
                return Fail<LoginResult>("该终端已绑定到其他用户，不允许注册新用户");
            var user = new User { UserName = req.UserName.Trim(), DisplayName = string.IsNullOrWhiteSpace(req.DisplayName) ? req.UserName.Trim() : req.DisplayName.Trim() };
            user.Hash = HashPassword(user.Salt, req.Password);
            _users.Add(user);
            _bindings[clientId] = user.UserId;
            return Ok(Session(user), "注册成功");
        }
    }

    public ApiResult<object> UpdateProfile(string clientId, UpdateProfileRequest req)
        => string.IsNullOrWhiteSpace(req.DisplayName) ? Fail<object>("显示名称不能为空") : AsUser(clientId, user =>
        {
            user.DisplayName = req.DisplayName.Trim();
            return Ok<object>(new { user.UserId, user.DisplayName }, "资料已更新");
        });

    public ApiResult<object> ChangePassword(string clientId, ChangePasswordRequest req)
        => string.IsNullOrEmpty(req.NewPassword) ? Fail<object>("新密码不能为空") : AsUser(clientId, user =>
        {
            if (!PasswordMatches(user, req.OldPassword)) return Fail<object>("原密码错误");
            user.Salt = RandomNumberGenerator.GetBytes(16);
            user.Hash = HashPassword(user.Salt, req.NewPassword);
            return Ok<object>(null, "密码已修改");
        });

    private ApiResult<object> AsUser(string clientId, Func<User, ApiResult<object>> change)
    {
        lock (_gate)
        {
            var user = UserOf(clientId);
            return user == null ? Fail<object>("当前终端未登录") : change(user);
        }
    }

    public ApiResult<object> Unbind(string clientId)
    {
        lock (_gate)
            return _bindings.Remove(clientId) ? Ok<object>(null, "已解除当前终端的用户绑定") : Fail<object>("当前终端未绑定用户");
    }

    private static LoginResult Session(User user)
        => new() { UserId = user.UserId, UserName = user.UserName, DisplayName = user.DisplayName };

    private User? UserOf(string clientId)
        => _bindings.TryGetValue(clientId, out var id) ? _users.First(u => u.UserId == id) : null;

    private static byte[] HashPassword(byte[] salt, string password)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, 10000, HashAlgorithmName.SHA256, 32);

    private static bool PasswordMatches(User user, string password)
        => CryptographicOperations.FixedTimeEquals(user.Hash, HashPassword(user.Salt, password));
    #endregion

    #region 飞机、配置、黑盒子
    public ApiResult<SyncResultDto> Sync(string clientId, SyncPayload payload)
    {
        lock (_gate)
        {
            var user = _bindings.GetValueOrDefault(clientId);
            var result = new SyncResultDto();
            var skipped = 0;
            foreach (var item in payload.Aircrafts ?? new())
            {
                if (string.IsNullOrEmpty(item.AircraftId)) continue;
                if (_aircrafts.TryGetValue(item.AircraftId, out var ac) && ac.UserId != null && ac.UserId != user)
                {
                    skipped++;
                    continue;
                }
                if (ac == null)
                    _aircrafts[item.AircraftId] = ac = new AircraftDto { AircraftId = item.AircraftId, DeviceId = clientId, CreatedAt = DateTime.UtcNow };
                CopyAircraft(item, ac);
                result.AircraftsSynced++;

                foreach (var c in item.Configs)
                {
                    if (!_configs.TryGetValue(c.ConfigId, out var cfg))
                        _configs[c.ConfigId] = cfg = new Config();
                    cfg.Dto = new BfConfigDto
                    {
                        ConfigId = c.ConfigId, AircraftId = ac.AircraftId, DeviceId = clientId,
                        FileSizeBytes = c.FileSizeBytes ?? 0, FileHash = c.FileHash, FirmwareVersion = c.FirmwareVersion,
                        FirmwareType = c.FirmwareType, BoardName = c.BoardName, CraftName = c.CraftName, PilotName = c.PilotName,
                        Summary = c.Summary, Score = c.UserScore > 0 ? c.UserScore : null, ScenesJson = c.ScenesJson,
                        SubjectiveTagsJson = c.SubjectiveTagsJson, FeatureTagsJson = c.FeatureTagsJson,
                        ImportSource = c.ImportSource, Notes = c.Notes, UploadedAt = c.UploadedAt,
                    };
                    // 不带文件内容的重传只更新元数据，保留已有文件
                    if (c.FileContentBase64 != null) cfg.File = Convert.FromBase64String(c.FileContentBase64);
                    result.ConfigsSynced++;
                }

                foreach (var b in item.Blackboxes)
                {
                    var file = b.FileContentBase64 != null ? Convert.FromBase64String(b.FileContentBase64) : _blackboxes.GetValueOrDefault(b.BlackBoxId)?.File;
                    b.FileContentBase64 = null;
                    _blackboxes[b.BlackBoxId] = new Blackbox { Item = b, AircraftId = ac.AircraftId, DeviceId = clientId, File = file };
                    result.BlackboxesSynced++;
                }
            }
            result.Message = $"已同步 飞机 {result.AircraftsSynced} 架，配置 {result.ConfigsSynced} 个，黑盒子 {result.BlackboxesSynced} 个"
                + (skipped > 0 ? $"；{skipped} 架属于其他用户，已跳过" : "");
            return Ok(result, result.Message);
        }
    }

    private void CopyAircraft(SyncAircraftItem item, AircraftDto ac)
    {
        var frameType = Rows.FrameTypes.FirstOrDefault(f => f.CodeID == item.FrameTypeCodeID);
        var frameStructure = Rows.FrameStructures.FirstOrDefault(f => f.CodeID == item.FrameStructureCodeID);
        ac.HardwareId = item.HardwareId;
        ac.DisplayName = item.DisplayName;
        ac.DroneTypeId = item.DroneTypeId;
        ac.BrandId = item.BrandId;
        ac.FrameTypeId = frameType?.FrameTypeId;
        ac.FrameTypeSlug = frameType?.Slug;
        ac.FrameStructureId = frameStructure?.FrameStructureId;
        ac.FrameStructureSlug = frameStructure?.Slug;
        ac.PropSizeId = Rows.PropSizes.FirstOrDefault(p => p.CodeID == item.PropSizeCodeID)?.PropSizeId;
        ac.Weight = item.Weight;
        ac.Blades = item.Blades;
        ac.MotorKV = item.MotorKV;
        ac.StatorSize = item.StatorSize;
        ac.FlightScenes = item.FlightScenes;
        ac.BatterySetting = item.BatterySetting;
        ac.FlightControllerId = item.FlightControllerId;
        ac.FrameNameSlug = item.FrameNameSlug;
        ac.FirmwareVersion = item.FirmwareVersion;
        ac.FirmwareType = item.FirmwareType;
        ac.Note = item.Note;
        ac.UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// 终端可见的飞机：本终端上传的，加上已关联到终端所绑用户的（ownDeviceOnly 时只要前者）
    /// </summary>
    private List<AircraftDto> Visible(string clientId, bool ownDeviceOnly = false)
    {
        var user = _bindings.GetValueOrDefault(clientId);
        return _aircrafts.Values
            .Where(a => !a.IsDeleted && (a.DeviceId == clientId || (!ownDeviceOnly && user != null && a.UserId == user)))
            .OrderBy(a => a.CreatedAt)
            .Select(Counted)
            .ToList();
    }

    private AircraftDto Counted(AircraftDto ac)
    {
        var scores = _configs.Values.Where(c => c.Dto.AircraftId == ac.AircraftId && c.Dto.Score != null).Select(c => c.Dto.Score!.Value)
            .Concat(_blackboxes.Values.Where(b => b.AircraftId == ac.AircraftId && b.Item.UserScore > 0).Select(b => (double)b.Item.UserScore!.Value))
            .ToList();
        ac.ConfigCount = _configs.Values.Count(c => c.Dto.AircraftId == ac.AircraftId);
        ac.FlightCount = _blackboxes.Values.Count(b => b.AircraftId == ac.AircraftId);
        ac.AvgScore = scores.Count > 0 ? Math.Round(scores.Average(), 2) : null;
        return ac;
    }

    public ApiResult<object> Roaming(string clientId, bool ownDeviceOnly)
    {
        lock (_gate)
        {
            var aircrafts = Visible(clientId, ownDeviceOnly);
            var ids = aircrafts.Select(a => a.AircraftId).ToHashSet();
            var configs = _configs.Values.Where(c => ids.Contains(c.Dto.AircraftId!)).Select(c => c.Dto).ToList();
            var blackboxes = _blackboxes.Values.Where(b => ids.Contains(b.AircraftId)).Select(b => new
            {
                b.Item.BlackBoxId, b.AircraftId, b.Item.BfConfigId, FileSizeBytes = b.Item.FileSizeBytes ?? 0, b.Item.FileHash,
                b.Item.FileFormat, b.Item.SampleRate, b.Item.HasGPS, b.Item.TotalDataPoints, b.Item.DurationMs,
            }).ToList();
            var deviceCount = aircrafts.Select(a => a.DeviceId).Where(d => d != clientId).Distinct().Count();
            return Ok<object>(new { deviceCount, aircrafts, configs, blackBoxes = blackboxes },
                $"{aircrafts.Count} 架飞机，{configs.Count} 配置，{blackboxes.Count} 黑盒子");
        }
    }

    public ApiResult<string> ConfigText(string clientId, string configId)
    {
        lock (_gate)
        {
            var visible = Visible(clientId).Select(a => a.AircraftId).ToHashSet();
            if (!_configs.TryGetValue(configId ?? "", out var cfg) || !visible.Contains(cfg.Dto.AircraftId!))
                return Fail<string>("配置不存在");
            return cfg.File == null ? Fail<string>("该配置没有上传文件") : Ok(Encoding.UTF8.GetString(cfg.File));
        }
    }

    public ApiResult<byte[]> BlackboxData(string clientId, string blackBoxId)
    {
        lock (_gate)
        {
            var visible = Visible(clientId).Select(a => a.AircraftId).ToHashSet();
            if (!_blackboxes.TryGetValue(blackBoxId ?? "", out var bb) || !visible.Contains(bb.AircraftId))
                return Fail<byte[]>("黑盒子不存在");
            return bb.File == null ? Fail<byte[]>("该黑盒子没有上传文件") : Ok(bb.File);
        }
    }

    public ApiResult<PagedResult<AircraftDto>> MyAircrafts(string clientId, string? keyword, int page, int pageSize)
    {
        lock (_gate)
            return Ok(Page(Visible(clientId).Where(a => Matches(keyword, a.DisplayName, a.HardwareId, a.FrameNameSlug, a.Note)), page, pageSize));
    }

    public ApiResult<PagedResult<BfConfigDto>> MyConfigs(string clientId, string? aircraftId, string? keyword, int page, int pageSize)
    {
        lock (_gate)
        {
            var visible = Visible(clientId).Select(a => a.AircraftId).ToHashSet();
            var configs = _configs.Values.Select(c => c.Dto)
                .Where(c => visible.Contains(c.AircraftId!) && (string.IsNullOrEmpty(aircraftId) || c.AircraftId == aircraftId))
                .Where(c => Matches(keyword, c.CraftName, c.PilotName, c.BoardName, c.Notes))
                .OrderByDescending(c => c.UploadedAt);
            return Ok(Page(configs, page, pageSize));
        }
    }

    private static bool Matches(string? keyword, params string?[] fields)
        => string.IsNullOrWhiteSpace(keyword) || fields.Any(f => f?.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    private static PagedResult<T> Page<T>(IEnumerable<T> rows, int page, int pageSize)
    {
        var list = rows.ToList();
        page = Math.Max(page, 1);
        pageSize = pageSize > 0 ? pageSize : 20;
        return new PagedResult<T> { Items = list.Skip((page - 1) * pageSize).Take(pageSize).ToList(), Total = list.Count, Page = page, PageSize = pageSize };
    }

    public ApiResult<AircraftLinkResult> CheckAircrafts(string clientId, List<string> aircraftIds)
    {
        lock (_gate)
        {
            var user = _bindings.GetValueOrDefault(clientId);
            var linked = aircraftIds.Where(id => user != null && _aircrafts.TryGetValue(id, out var a) && !a.IsDeleted && a.UserId == user).Distinct().ToList();
            return Ok(new AircraftLinkResult { Total = aircraftIds.Count, Linked = linked.Count, LinkedAircraftIds = linked });
        }
    }

    /// <summary>
    /// 把本终端上传、尚未关联的飞机（连同其配置和黑盒子）关联到终端所绑用户
    /// </summary>
    public ApiResult<object> ClaimAircrafts(string clientId, List<string> aircraftIds)
    {
        lock (_gate)
        {
            var user = _bindings.GetValueOrDefault(clientId);
            if (user == null) return Fail<object>("当前终端未登录");
            var claimed = 0;
            foreach (var id in aircraftIds.Distinct())
            {
                if (!_aircrafts.TryGetValue(id, out var ac) || ac.IsDeleted) continue;
                if (ac.UserId == user || (ac.UserId == null && ac.DeviceId == clientId))
                {
                    ac.UserId = user;
                    claimed++;
                }
            }
            return Ok<object>(new { claimed }, $"已关联 {claimed} 架飞机");
        }
    }

    public ApiResult<object> DeleteAircraft(string clientId, string aircraftId)
    {
        lock (_gate)
        {
            var ac = Visible(clientId).FirstOrDefault(a => a.AircraftId == aircraftId);
            if (ac == null) return Fail<object>("飞机不存在");
            ac.IsDeleted = true;
            ac.UpdatedAt = DateTime.UtcNow;
            return Ok<object>(null, "飞机已删除");
        }
    }

    /// <summary>
    /// 本终端的数据量（Aircraft/Config/BlackboxCount）与用户全部终端的数据量（All…），
    /// 其它终端：绑定到同一用户或为该用户上传过数据的终端
    /// </summary>
    public ApiResult<UserStatsResult> Stats(string clientId)
    {
        lock (_gate)
        {
            var user = _bindings.GetValueOrDefault(clientId);
            if (user == null) return Fail<UserStatsResult>("当前终端未登录");
            var aircrafts = Visible(clientId);
            var ids = aircrafts.Select(a => a.AircraftId).ToHashSet();
            var configs = _configs.Values.Where(c => ids.Contains(c.Dto.AircraftId!)).ToList();
            var blackboxes = _blackboxes.Values.Where(b => ids.Contains(b.AircraftId)).ToList();
            var others = _bindings.Where(b => b.Value == user).Select(b => b.Key)
                .Concat(aircrafts.Where(a => a.UserId == user).Select(a => a.DeviceId!))
                .Concat(configs.Select(c => c.Dto.DeviceId!)).Concat(blackboxes.Select(b => b.DeviceId))
                .Where(d => d != clientId).Distinct().ToList();
            return Ok(new UserStatsResult
            {
                AircraftCount = aircrafts.Count(a => a.DeviceId == clientId),
                ConfigCount = configs.Count(c => c.Dto.DeviceId == clientId),
                BlackboxCount = blackboxes.Count(b => b.DeviceId == clientId),
                OtherDeviceCount = others.Count,
                OtherDeviceIds = others,
                AllAircraftCount = aircrafts.Count,
                AllConfigCount = configs.Count,
                AllBlackboxCount = blackboxes.Count,
            });
        }
    }

    public ApiResult<FlightControllerEnsureResult> EnsureFlightController(EnsureFlightControllerRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.BoardName))
            return Fail<FlightControllerEnsureResult>("飞控名称不能为空");
        lock (_gate)
        {
            var isNew = !_flightControllers.TryGetValue(req.BoardName.Trim(), out var fc);
            if (isNew)
                _flightControllers[req.BoardName.Trim()] = fc = (Guid.NewGuid().ToString(), req.McuType);
            return Ok(new FlightControllerEnsureResult { IsNew = isNew, FlightControllerId = fc.Id });
        }
    }
    #endregion

    #region 评分
    /// <summary>
    /// 评分 1-10（程序的评分框），每个用户对每一项只保留最后一次；目标须在字典里
    /// </summary>
    public ApiResult<RatingResultItem> Rate(string clientId, string kind, RatingRequest req)
    {
        if (req.Score is < 1 or > 10)
            return Fail<RatingResultItem>("评分须在 1-10 之间");
        lock (_gate)
        {
            var user = _bindings.GetValueOrDefault(clientId);
            if (user == null) return Fail<RatingResultItem>("请先登录后再评分");
            var exists = kind == FrameNameKind
                ? Rows.FrameNames.Any(f => f.Slug == req.TargetId)
                : Rows.DroneTypes.Any(d => d.DroneTypeId == req.TargetId);
            if (!exists) return Fail<RatingResultItem>("评分对象不存在");
            _ratings[(kind, req.TargetId, user)] = req.Score;
            var (average, total) = Average(kind, req.TargetId);
            return Ok(new RatingResultItem { TargetId = req.TargetId, Score = req.Score, AverageScore = average, TotalRatings = total }, "评分成功");
        }
    }

    public ApiResult<double> MyRating(string clientId, string kind, string targetId)
    {
        lock (_gate)
        {
            var user = _bindings.GetValueOrDefault(clientId);
            return Ok(user != null && _ratings.TryGetValue((kind, targetId ?? "", user), out var score) ? (double)score : 0);
        }
    }

    private (double Average, int Total) Average(string kind, string? targetId)
    {
        var scores = _ratings.Where(r => r.Key.Kind == kind && r.Key.Target == targetId).Select(r => r.Value).ToList();
        return (scores.Count > 0 ? Math.Round(scores.Average(), 2) : 0, scores.Count);
    }

    public ApiResult<List<DroneTypeDto>> DroneTypeScores()
    {
        lock (_gate)
            return Ok(Rows.DroneTypes.Select(d =>
            {
                var (average, total) = Average(DroneTypeKind, d.DroneTypeId);
                return new DroneTypeDto { DroneTypeId = d.DroneTypeId ?? "", DisplayName = d.DisplayName, BrandId = d.BrandId, Score = average, TotalRatings = total };
            }).ToList());
    }

    public ApiResult<List<FrameNameDto>> FrameNameScores()
    {
        lock (_gate)
            return Ok(Rows.FrameNames.Select(f => new FrameNameDto
            {
                FrameNameId = f.FrameNameId ?? "", Slug = f.Slug, DisplayName = f.DisplayName, Score = Average(FrameNameKind, f.Slug).Average,
            }).ToList());
    }

    /// <summary>机型字典：评分为当前平均分</summary>
    public ApiResult<List<DroneTypeItem>> DroneTypes()
    {
        lock (_gate)
        {
            foreach (var d in Rows.DroneTypes) d.Score = Average(DroneTypeKind, d.DroneTypeId).Average;
            return Ok(Rows.DroneTypes.ToList());
        }
    }

    /// <summary>机架名称字典：评分为当前平均分，使用数为选用它的飞机数</summary>
    public ApiResult<List<FrameNameItem>> FrameNames()
    {
        lock (_gate)
        {
            foreach (var f in Rows.FrameNames)
            {
                f.Score = Average(FrameNameKind, f.Slug).Average;
                f.UsedCount = _aircrafts.Values.Count(a => !a.IsDeleted && a.FrameNameSlug == f.Slug);
            }
            return Ok(Rows.FrameNames.ToList());
        }
    }

    public List<BrandItem> Brands(string? mfrTypeId)
        => string.IsNullOrEmpty(mfrTypeId)
            ? Rows.Brands.Values.SelectMany(b => b).ToList()
            : Rows.Brands.GetValueOrDefault(mfrTypeId) ?? new();
    #endregion

    public static ApiResult<T> Ok<T>(T data, string message = "") => new() { Success = true, Message = message, Data = data };

    public static ApiResult<T> Fail<T>(string message) => new() { Success = false, Message = message };
}
