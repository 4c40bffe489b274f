/*
 * Exercises the client's local services inside the shared user-data collection: the device-id
 * console entry point, the dictionary cache's fallback to stale data, the config cache's on-disk
 * form, the system config file and the data folders that follow the login. Several tests write
 * into the user data folders that the collection shares, so each test invalidates, overwrites or
 * deletes what it depends on before checking it.
 */
using GardeTro.Comm.Client;
using Xunit;

namespace GardeTro.Tests.Client;

[Collection(TestUserData.Collection)]
public class ClientServicesTests
{
    [Fact]
    public void DeviceIdConsole_PrintsTheIdAndItsLength()
    {
        var output = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(output);
        // Runs the assembly's entry point with an empty argument array while Console.Out is
        // redirected, so its printed lines land in output; the finally restores the real writer
        // even if the entry point throws.
        try { typeof(DeviceFingerprint).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]); }
        finally { Console.SetOut(stdout); }

        // The id is generated again after the run and must equal the printed one, so
        // GenerateDeviceId has to give the same value on repeated calls.
        var id = DeviceFingerprint.GenerateDeviceId();
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal($"设备唯一标识码: {id}{Environment.NewLine}标识码长度: 64 字符{Environment.NewLine}", output.ToString());
    }

    [Fact]
    public async Task DictionaryCache_ServesStaleDataWhenTheFetchFails()
    {
        var key = "test-stale";
        // Invalidated first so that an entry left by an earlier run cannot answer the first fetch.
        DictionaryCacheService.Invalidate(key);
        // Throws from the delegate call itself rather than returning a faulted task; with nothing
        // cached, GetOrFetchAsync then yields null.
        Task<ApiResult<List<BrandItem>>> Fail() => throw new HttpRequestException("offline");

        Assert.Null(await DictionaryCacheService.GetOrFetchAsync(key, Fail));

        await DictionaryCacheService.GetOrFetchAsync(key, () => Task.FromResult(new ApiResult<List<BrandItem>>
            { Success = true, Data = [new BrandItem { Slug = "acme" }] }));
        // Backdates the cached file by a day so that it counts as expired: GetCached refuses it,
        // yet the file remains for the stale fallback below.
        File.SetLastWriteTimeUtc(Path.Combine(LocalUserContext.CacheDir, key + ".json"), DateTime.UtcNow.AddDays(-1));
        Assert.Null(DictionaryCacheService.GetCached<BrandItem>(key));

        // A fetch reporting Success = false falls back to the expired file, whose stored result
        // still reports success with the one brand.
        var stale = await DictionaryCacheService.GetOrFetchAsync(key, () => Task.FromResult(new ApiResult<List<BrandItem>> { Success = false }));
        Assert.True(stale!.Success);
        Assert.Equal("acme", Assert.Single(stale.Data).Slug);
    }

    [Fact]
    public async Task ConfigCache_RoundTripsWithoutPlainText()
    {
        await ConfigCacheHelper.SaveAsync("cfg/1", "set gyro_lpf1_static_hz = 250", TestContext.Current.CancellationToken);

        Assert.Equal("set gyro_lpf1_static_hz = 250", ConfigCacheHelper.Load("cfg/1"));
        // The setting name must not appear in the file's raw text, so the saved form is encoded.
        Assert.DoesNotContain("gyro", File.ReadAllText(ConfigCacheHelper.GetCacheFilePath("cfg/1")));

        // Content that cannot be decoded makes Load return null and delete the file instead of
        // throwing.
        File.WriteAllText(ConfigCacheHelper.GetCacheFilePath("cfg/1"), "not base64!");
        Assert.Null(ConfigCacheHelper.Load("cfg/1"));
        Assert.False(File.Exists(ConfigCacheHelper.GetCacheFilePath("cfg/1")));
    }

    [Fact]
    public void SysConfig_SavesAndLoadsOverAnExistingFile()
    {
        // Two saves in a row check that the second overwrites the existing file and that Load
        // picks up the latest value.
        new SysConfig { AutoReconnect = false }.Save();
        Assert.False(SysConfig.Load().AutoReconnect);

        new SysConfig { AutoReconnect = true }.Save();
        Assert.True(SysConfig.Load().AutoReconnect);
    }

    [Fact]
    public void DataFolders_FollowTheLoginAndMoveLegacyData()
    {
        var data = LocalUserContext.DataDir;
        // With no data folder and no session, CurrentDataDir is the base data folder itself.
        if (Directory.Exists(data)) Directory.Delete(data, true);
        LocalUserContext.ClearLoginSession();
        Assert.Equal(data, LocalUserContext.CurrentDataDir);

        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "client_data.db"), "db");
        // Saving a session switches to a subfolder named after the user id's first eight
        // characters, 1234abcd here, and moves the client_data.db found in the base folder into
        // it.
        LocalUserContext.SaveLoginSession(new UserSession { UserId = "1234abcd-ef56-7890-abcd-ef1234567890" }, rememberMe: false);
        Assert.Equal(Path.Combine(data, "1234abcd"), LocalUserContext.CurrentDataDir);
        Assert.True(File.Exists(Path.Combine(data, "1234abcd", "client_data.db")));

        LocalUserContext.ClearLoginSession();
        // After logout the folder becomes the anymouse subfolder rather than the base folder.
        Assert.Equal(Path.Combine(data, "anymouse"), LocalUserContext.CurrentDataDir);
    }
}
