using System.Text.Json;
using GardeTro.Comm.Client;
using GardeTro.Comm.Client.Data;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GardeTro.Tests.Backend;

// Each test starts its own stand-in, so this terminal starts unbound there.
[Collection(TestUserData.Collection)]
public class BackendTests
{
    private static async Task<ServiceApiClient> StartAsync()
    {
        await BackendStandIn.StartAsync();
        return new ServiceApiClient("GardeTro.SimpleDiag", "1.0.0");
    }

    [Fact]
    public async Task LockCheck_AlwaysRefuses()
    {
        var api = await StartAsync();

        // The lock check is expected to throw rather than return a result, and the message must
        // contain the lock wording.
        var ex = await Assert.ThrowsAsync<ClientLockedException>(() => api.CheckClientIsLockAsync(LocalUserContext.ClientId));
        Assert.Contains("锁定", ex.Message);
    }

    [Fact]
    public async Task Login_BindsTheTerminalAndChecksThePassword()
    {
        var api = await StartAsync();
        Assert.False((await api.GetMyUserInfoAsync())!.Data.IsLoggedIn);

        var registered = await api.RegisterAsync("pilot", "飞手", "secret");
        var login = await api.LoginAsync("pilot", "secret");
        var me = (await api.GetMyUserInfoAsync())!.Data;

        Assert.True(login!.Success);
        Assert.Equal(registered!.Data.UserId, login.Data.UserId);
        Assert.True(me.IsLoggedIn);
        Assert.Equal(login.Data.UserId, me.UserId);

        // A wrong password must fail with the fixed error message and not throw.
        var wrong = await api.LoginAsync("pilot", "nope");
        Assert.False(wrong!.Success);
        Assert.Equal("用户名或密码错误", wrong.Message);
    }

    [Fact]
    public async Task SyncAll_ComesBackInRoamingAndDownloads()
    {
        var api = await StartAsync();
        // A random eight-character suffix keeps the hardware id unique across runs sharing one
        // database.
        var aircraft = new AircraftRecord { HardwareId = "STM32F405-" + Guid.NewGuid().ToString("N")[..8], DisplayName = "Test 5寸" };
        var config = new BfConfigRecord { AircraftId = aircraft.AircraftId, CraftName = "TEST" };
        var blackbox = new BlackBoxRecord { AircraftId = aircraft.AircraftId, FileFormat = "bbl" };
        byte[] log = [0x48, 0x20, 0x50, 0x00, 0xff];
        // The SQLite file's directory must exist before the context opens it.
        Directory.CreateDirectory(Path.GetDirectoryName(LocalUserContext.ClientDbPath)!);
        using (var db = new ClientDbContext(new DbContextOptionsBuilder<ClientDbContext>().UseSqlite($"Data Source={LocalUserContext.ClientDbPath}").Options))
        {
            db.AddRange(aircraft, config, blackbox);
            db.SaveChanges();
        }
        // The file names follow the same short-id scheme the app uses, so the sync service finds
        // these files for the records.
        var configFile = Path.Combine(LocalUserContext.GetLocalConfigsDir(aircraft.AircraftId), LocalUserContext.ToShortId(config.ConfigId) + ".txt");
        var blackboxFile = Path.Combine(LocalUserContext.GetLocalBlackboxesDir(aircraft.AircraftId), LocalUserContext.ToShortId(blackbox.BlackBoxId) + ".bbl");
        Directory.CreateDirectory(Path.GetDirectoryName(configFile)!);
        Directory.CreateDirectory(Path.GetDirectoryName(blackboxFile)!);
        File.WriteAllText(configFile, "set gyro_lpf1_static_hz = 250\n");
        File.WriteAllBytes(blackboxFile, log);

        await new DataSyncService(api).SyncAllAsync();

        // Only the device's own roaming data is requested, so the lookups match just what this
        // sync uploaded.
        var data = JsonDocument.Parse(await api.GetRoamingDataRawAsync(ownDeviceOnly: true)).RootElement.GetProperty("data");
        Assert.Contains(data.GetProperty("aircrafts").EnumerateArray(), a => a.GetProperty("hardwareId").GetString() == aircraft.HardwareId);
        Assert.Contains(data.GetProperty("configs").EnumerateArray(), c => c.GetProperty("craftName").GetString() == "TEST");
        Assert.Contains(data.GetProperty("blackBoxes").EnumerateArray(), b => b.GetProperty("blackBoxId").GetString() == blackbox.BlackBoxId);
        Assert.Equal("set gyro_lpf1_static_hz = 250\n", await api.DownloadConfigTextAsync(config.ConfigId));
        // The bytes read back must equal the ones written to disk, byte for byte.
        Assert.Equal(log, await api.DownloadBlackboxDataAsync(blackbox.BlackBoxId));
    }

    [Fact]
    public async Task Rating_ChangesTheAverage_OneScorePerUser()
    {
        var api = await StartAsync();
        // Rating before any user is registered is refused.
        Assert.False((await api.RateDroneTypeAsync("kestrel-dart3-cw", 4))!.Success);
        await api.RegisterAsync("rater", "评分人", "pw");

        // Rating 4 and then 2 as the same user keeps only the later score. The drone type
        // therefore averages 2.0 over one rating, and the user's own rating reads back as 2.
        await api.RateDroneTypeAsync("kestrel-dart3-cw", 4);
        await api.RateDroneTypeAsync("kestrel-dart3-cw", 2);
        await api.RateFrameNameAsync("kestrel-dart3", 5);

        var droneType = (await api.QueryDroneTypesAsync())!.Data.Single(d => d.DroneTypeId == "kestrel-dart3-cw");
        Assert.Equal((2.0, 1), (droneType.Score, droneType.TotalRatings));
        Assert.Equal(2, await api.GetMyDroneTypeRatingAsync("kestrel-dart3-cw"));
        Assert.Equal(5, (await api.QueryFrameNamesAsync())!.Data.Single(f => f.Slug == "kestrel-dart3").Score);
    }
}
