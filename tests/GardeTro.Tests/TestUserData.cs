using System.Runtime.CompilerServices;
using Xunit;

namespace GardeTro.Tests;

// Keeps LocalUserContext out of the real user's folders: before any test runs, LocalApplicationData
// (XDG_DATA_HOME on Linux) points at a temp folder of this test process, removed on exit. The folder
// must exist, since GetFolderPath gives "" for a missing one and UserDir would turn relative.
// Tests that read or change LocalUserContext's state (login, data folders) join
// [Collection(TestUserData.Collection)], so they run one at a time.
public static class TestUserData
{
    public const string Collection = "LocalUserContext";

    public static readonly string Root = Path.Combine(Path.GetTempPath(), $"GardeTro.Tests-{Environment.ProcessId}");

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }
}

[CollectionDefinition(TestUserData.Collection, DisableParallelization = true)]
public class TestUserDataCollection;
