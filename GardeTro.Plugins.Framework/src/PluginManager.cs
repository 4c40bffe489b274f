/*
 * Manages the plugin lifecycle for a host application. Plugins come in as directories, archives or
 * downloads and are copied into a per-plugin install folder, then mirrored into a runtime folder
 * and loaded into their own PluginLoadContext. Each plugin is wrapped in a SafePluginWrapper, then
 * initialized and started. Four concurrent dictionaries keyed by the manifest Id hold the
 * in-memory view: info records, load contexts, wrapped instances and nav defaults. The EF Core
 * PluginDbContext holds installed-plugin records, install history, settings and nav entries.
 * Initialize must run before ScanAsync or any install, because several paths use the database
 * context with the null-forgiving operator, and upgrades only take effect on the next scan.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using GardeTro.Comm.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GardeTro.Plugins.Framework;

/// <summary>
/// Implementation of <see cref="IPluginManager"/>.
/// Discovers, loads, initializes and manages plugin lifecycle in a cross-platform host app.
/// </summary>
public sealed class PluginManager : IPluginManager, IDisposable
{
    /// <summary>
    /// Public view of every plugin that a scan or install has seen, keyed by manifest Id. Values
    /// are never mutated: each state change builds a `with` copy and writes it back under the same
    /// key, so readers always get a whole snapshot. Failed loads are kept here too, with State
    /// Error and the exception text.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedPluginInfo> _plugins = new();
    /// <summary>
    /// One load context per plugin key. An entry survives DisableAsync. UpdatePluginAsync,
    /// UninstallAsync and KillPluginAsync remove and unload it, and ShutdownAsync unloads and
    /// clears them all. A reload under the same key overwrites the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, PluginLoadContext> _contexts = new();
    /// <summary>
    /// Holds the SafePluginWrapper built around each successfully loaded plugin, never the raw
    /// plugin object. Whether a key is present here is how EnableAsync, DisableAsync,
    /// TryCallBeforeUninstallAsync and KillPluginAsync decide that a live instance exists.
    /// </summary>
    private readonly ConcurrentDictionary<string, IPlugin> _instances = new();
    /// <summary>
    /// Default nav items per plugin key. ResetNavEntriesAsync reads them to restore pin state, and
    /// UnregisterPluginNavItems drops the plugin's entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<NavItemInfo>> _navEntries = new();
    private readonly ILogger<PluginManager> _logger;
    /// <summary>
    /// Both roots sit under the user data directory and are created by the constructor. Startup
    /// cleanup deletes any subdirectory of either root whose folder name no database record refers
    /// to.
    /// </summary>
    private readonly string _pluginInstallDir;
    private readonly string _pluginRuntimeDir;
    /// <summary>
    /// Stays null until Initialize is called. Settings, nav and enable/disable persistence check
    /// for null and skip their work. Loading, initializing and installing dereference it with the
    /// null-forgiving operator, so they need Initialize first.
    /// </summary>
    private PluginDbContext? _db;

    /// <summary>
    /// A single static client is shared by every manager instance for URL installs, with its
    /// timeout raised to five minutes.
    /// </summary>
    private static readonly HttpClient _httpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(5)
    };

    /// <summary>Event fired when a plugin crashes at runtime.</summary>
    public event Action<string, string, Exception>? PluginCrashed;

    /// <summary>
    /// Event fired when install validation fails.
    /// Parameters: pluginId, errorMessage.
    /// </summary>
    public event Action<string, string>? InstallValidationFailed;

    /// <summary>
    /// Host-provided APIs. Set after construction, before <see cref="ScanAsync"/>.
    /// </summary>
    public IPluginHost? HostServices { get; set; }

    /// <summary>
    /// Host application ID (e.g. "GardeTroTC"). Set before <see cref="ScanAsync"/>.
    /// </summary>
    public string HostAppId { get; set; } = "";

    /// <summary>
    /// Host application version (e.g. "1.0.0"). Set before <see cref="ScanAsync"/>.
    /// </summary>
    public string HostAppVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Runtime directory ({userDataDir}/plugins_runtime) from which plugin files are loaded.
    /// </summary>
    public string PluginRuntimeDir => _pluginRuntimeDir;

    /// <inheritdoc />
    public IReadOnlyList<LoadedPluginInfo> AllPlugins => _plugins.Values.ToArray();

    /// <inheritdoc />
    public IReadOnlyList<LoadedPluginInfo> ActivePlugins
    {
        get
        {
            var list = new List<LoadedPluginInfo>();
            // Takes a snapshot of the values and keeps only plugins that are both enabled and in
            // state Running. A plugin that is Loaded but disabled, in Error, Disabled or Crashed
            // is left out.
            list.AddRange(_plugins.Values.Where(p => p.IsEnabled && p.State == PluginState.Running));
            return list.AsReadOnly();
        }
    }

    /// <summary>
    /// Creates a new PluginManager with a host-provided logger.
    /// </summary>
    public PluginManager(ILogger<PluginManager> logger, string userDataDir)
    {
        _logger = logger;
        // The install and runtime roots are computed once from userDataDir. PluginRuntimeDir
        // exposes the runtime root unchanged.
        _pluginInstallDir = Path.Combine(userDataDir, "plugins");
        _pluginRuntimeDir = Path.Combine(userDataDir, "plugins_runtime");
        // CreateDirectory does nothing when the folder already exists, so building a manager over
        // an existing user data directory leaves installed plugins in place.
        Directory.CreateDirectory(_pluginInstallDir);
        Directory.CreateDirectory(_pluginRuntimeDir);
    }

    /// <summary>
    /// Initialize the EF Core database and create tables if needed.
    /// </summary>
    public void Initialize(PluginDbContext db)
    {
        // The context is kept for the manager's lifetime and is disposed by Dispose, so ownership
        // passes to the manager here.
        _db = db;
        _db.Initialize();
    }

    /// <summary>
    /// Scan the plugin base directory for subdirectories, load each plugin.
    /// Each subdirectory contains: manifest.json + plugin.dll + dependencies.
    /// </summary>
    public async Task ScanAsync(string pluginBaseDir, CancellationToken cancellationToken = default)
    {
        // Cleanup runs before discovery. Records whose install folder is gone are deleted, and
        // unreferenced folders are removed, before any plugin is looked up or registered. It
        // returns at once when Initialize was never called.
        await CleanupOrphanedRuntimeDirectoriesAsync(cancellationToken);

        // A base directory that does not exist ends the scan quietly after cleanup, and no plugin
        // is loaded.
        if (!Directory.Exists(pluginBaseDir))
        {
            _logger.LogInformation("Plugin directory not found: {Dir}", pluginBaseDir);
            return;
        }

        // Each direct subdirectory is one plugin candidate. Files lying directly in the base
        // directory are ignored.
        var dirs = Directory.GetDirectories(pluginBaseDir);
        foreach (var dir in dirs)
        {
            // Cancellation is checked between plugins, so a cancelled scan keeps the plugins it
            // has already loaded and started.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A failure in one plugin is logged and the scan moves on to the next.
                // LoadPluginFromDirectoryAsync already absorbs manifest and instantiation errors,
                // so this catch mainly sees database, file copy and context-creation exceptions.
                await LoadPluginFromDirectoryAsync(dir, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to load plugin from {Dir}", dir);
            }
        }
    }

    /// <summary>
    /// Cleanup orphaned runtime directories that are not referenced in the database.
    /// </summary>
    private async Task CleanupOrphanedRuntimeDirectoriesAsync(CancellationToken ct)
    {
        // With no database there is nothing to compare folders against, so nothing is deleted.
        if (_db == null) return;

        // Get all database records
        var deletedFromDb = false;
        // Orphaned folders from both roots are gathered here and removed in one final pass after
        // both comparisons are done.
        var dirsToDelete = new List<string>();
        // The full record list is loaded once and reused by both phases. It still contains the
        // records that phase 1 removes.
        var allRecords = await _db.InstalledPlugins.ToListAsync(ct);

        // Phase 1: Clean database records where install directory no longer exists
        foreach (var record in allRecords)
        {
            try
            {
                // A record with an empty install path counts as missing as well, so it is removed
                // along with its runtime folder.
                if (string.IsNullOrEmpty(record.InstallPath) || !Directory.Exists(record.InstallPath))
                {
                    _logger.LogInformation("Plugin install dir missing, cleaning up: {PluginKey} (LocalGuid={LocalGuid})",
                        record.PluginKey, record.LocalGuid);

                    if (!string.IsNullOrEmpty(record.RuntimePath) && Directory.Exists(record.RuntimePath))
                    {
                        // The runtime copy goes together with the record, because nothing refers
                        // to that folder once the record is deleted.
                        Directory.Delete(record.RuntimePath, recursive: true);
                        _logger.LogInformation("Deleted orphaned runtime directory: {Dir}", record.RuntimePath);
                    }

                    // Removal is only staged in the change tracker. The flag lets one
                    // SaveChangesAsync below commit every staged removal at once.
                    _db.InstalledPlugins.Remove(record);
                    deletedFromDb = true;
                }
            }
            catch (Exception ex)
            {
                // A failure on one record leaves that record in place, and the loop goes on with
                // the next.
                _logger.LogWarning(ex, "Failed to cleanup plugin record: {PluginKey}", record.PluginKey);
            }
        }

        if (deletedFromDb)
        {
            await _db.SaveChangesAsync(ct);
        }

        // Phase 2: Find and delete orphaned directories in runtime dir
        if (Directory.Exists(_pluginRuntimeDir))
        {
            // Folders are matched by their last path segment only, ignoring case. A runtime
            // subdirectory is kept whenever any record's RuntimePath ends in the same folder name,
            // whatever its parent directory. Because allRecords still includes records removed in
            // phase 1, their folder names also count as referenced here.
            var validRuntimeDirNames = new HashSet<string>(
                allRecords
                    .Where(r => !string.IsNullOrEmpty(r.RuntimePath))
                    .Select(r => Path.GetFileName(r.RuntimePath!))
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

            var runtimeDirs = Directory.GetDirectories(_pluginRuntimeDir);
            foreach (var dir in runtimeDirs)
            {
                var dirName = Path.GetFileName(dir);
                // Every runtime subdirectory that no record names is marked for deletion, for
                // example folders left behind when an install copied files but its record was
                // never saved.
                if (!validRuntimeDirNames.Contains(dirName))
                {
                    dirsToDelete.Add(dir);
                }
            }
        }

        // Find orphaned directories in install dir
        if (Directory.Exists(_pluginInstallDir))
        {
            // The same name-only rule applies to the install root, compared against each record's
            // InstallPath folder name.
            var validInstallDirNames = new HashSet<string>(
                allRecords
                    .Where(r => !string.IsNullOrEmpty(r.InstallPath))
                    .Select(r => Path.GetFileName(r.InstallPath!))
                    .ToList(),
                StringComparer.OrdinalIgnoreCase);

            var installDirs = Directory.GetDirectories(_pluginInstallDir);
            foreach (var dir in installDirs)
            {
                var dirName = Path.GetFileName(dir);
                if (!validInstallDirNames.Contains(dirName))
                {
                    dirsToDelete.Add(dir);
                }
            }
        }

        foreach (var dir in dirsToDelete)
        {
            try
            {
                // Each deletion is attempted on its own. A locked folder is logged and left for a
                // later scan to find again, while the others are still removed.
                Directory.Delete(dir, recursive: true);
                _logger.LogInformation("Cleaned up orphaned directory: {Dir}", dir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to cleanup orphaned directory: {Dir}", dir);
            }
        }
    }

    /// <summary>
    /// Loads one plugin folder end to end: read the manifest, filter by host app, find or create
    /// the record keyed by manifest Id, mirror files into the record's runtime path, create a load
    /// context, instantiate the entry type and inject the manifest. It then optionally validates,
    /// wraps the instance and publishes a LoadedPluginInfo, and starts the plugin if enabled. Only
    /// with isNewInstall can a PluginInstallValidationException escape. Errors after the context
    /// exists end in state Error rather than throwing.
    /// </summary>
    private async Task LoadPluginFromDirectoryAsync(string pluginDir, CancellationToken ct, bool isNewInstall = false)
    {
        PluginManifest manifest;
        try
        {
            // An unreadable or invalid manifest skips this folder with a warning instead of
            // throwing, so ScanAsync treats it as a no-op.
            manifest = PluginManifestReader.ReadFromDirectory(pluginDir);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Invalid manifest in {Dir}", pluginDir);
            return;
        }

        // Filter by target app
        if (!string.IsNullOrEmpty(HostAppId) && !manifest.SupportsApp(HostAppId))
        {
            _logger.LogInformation("Plugin {Id} does not support host app {HostApp}, skipping.",
                manifest.Id, HostAppId);
            return;
        }

        // The manifest Id keys every dictionary and the database lookup. Two folders whose
        // manifests share an Id therefore share one record, and whichever loads later replaces the
        // earlier one in memory.
        var pluginKey = manifest.Id;

        // Look up existing database record by plugin key
        var record = await _db!.InstalledPlugins.FirstOrDefaultAsync(p =>
            p.PluginKey == pluginKey, ct);

        // A plugin seen for the first time defaults to enabled. Otherwise the persisted flag
        // decides whether it is started at the end.
        var isEnabled = record?.IsEnabled ?? true;

        // Create new record if it doesn't exist
        if (record == null)
        {
            // On first sighting a record is registered that points at this very folder, with a new
            // LocalGuid that later names the runtime path. It is saved immediately, then saved
            // again once RuntimePath is filled in.
            record = new InstalledPluginRecord
            {
                LocalGuid = Guid.NewGuid().ToString("D"),
                PluginKey = pluginKey,
                ManifestJson = JsonSerializer.Serialize(manifest),
                InstallPath = pluginDir,
                Version = manifest.Version,
                IsEnabled = true,
                Author = manifest.Author,
                TargetApps = string.Join(",", manifest.TargetApps),
            };
            _db.InstalledPlugins.Add(record);
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Plugin registered with LocalGuid: {LocalGuid}", record.LocalGuid);
        }

        // Resolve RuntimePath (stored with LocalGuid path)
        var runtimePath = record.RuntimePath;
        // An empty RuntimePath occurs for a record just created above, or one cleared by
        // UpdatePluginAsync. In both cases the path is derived from LocalGuid and saved before the
        // copy below refreshes the folder.
        if (string.IsNullOrEmpty(runtimePath))
        {
            runtimePath = LocalPluginConfigs.GetPluginRuntimePath(record.LocalGuid);
            record.RuntimePath = runtimePath;
            await _db.SaveChangesAsync(ct);
        }

        // Prepare runtime directory (incremental copy)
        await PrepareRuntimeDirectoryAsync(pluginDir, runtimePath, ct);

        // Dump all files for debugging
        FileLogger.Log("PluginLoad", $"[Load] pluginDir 文件列表 ({pluginDir}):");
        // The two file listings below go to the diagnostic log only and have no effect on loading.
        if (Directory.Exists(pluginDir))
        {
            foreach (var f in Directory.GetFiles(pluginDir, "*", SearchOption.AllDirectories))
                FileLogger.Log("PluginLoad", "  - " + Path.GetRelativePath(pluginDir, f));
        }
        else
            FileLogger.Log("PluginLoad", "  (pluginDir 不存在!)");

        FileLogger.Log("PluginLoad", $"[Load] runtimePath 文件列表 ({runtimePath}):");
        if (Directory.Exists(runtimePath))
        {
            foreach (var f in Directory.GetFiles(runtimePath, "*", SearchOption.AllDirectories))
                FileLogger.Log("PluginLoad", "  - " + Path.GetRelativePath(runtimePath, f));
        }
        else
            FileLogger.Log("PluginLoad", "  (runtimePath 不存在!)");

        // Create AssemblyLoadContext from runtime path
        var defaultContext = System.Runtime.Loader.AssemblyLoadContext.Default;
        FileLogger.Log("PluginLoad", $"[Load] 创建 PluginLoadContext, runtimePath={runtimePath}");

        // Extract entry assembly name from entry type (e.g. "PluginQgcFPV.Plugin, PluginQgcFPV" -> "PluginQgcFPV")
        var commaIdx = manifest.EntryType.IndexOf(',');
        // With no comma, or a comma as the first character, entryAssemblyName becomes null and the
        // context is built without one. For example, "Ns.Entry" gives IndexOf -1 and therefore
        // null.
        var entryAssemblyName = commaIdx > 0 ? manifest.EntryType.Substring(commaIdx + 1).Trim() : null;
        FileLogger.Log("PluginLoad", $"[Load] entryType={manifest.EntryType}, entryAssemblyName={entryAssemblyName}");

        PluginLoadContext context;
        try
        {
            // If the context cannot be built, the error is logged and rethrown. Nothing is added
            // to _contexts or _plugins for this key, and ScanAsync or the installer catches it.
            context = new PluginLoadContext(runtimePath, defaultContext, entryAssemblyName);
        }
        catch (Exception ex)
        {
            FileLogger.Log("PluginLoad", $"[Load] PluginLoadContext 创建失败: {ex.Message}");
            throw;
        }
        // The context is registered before the assembly load. It therefore stays in _contexts even
        // when loading fails below and the state becomes Error.
        _contexts[pluginKey] = context;

        // These describe a load that has not happened yet. The success steps below advance them,
        // and whatever they hold when the try ends is what LoadedPluginInfo records.
        IPlugin? instance = null;
        var state = PluginState.Discovered;
        string? error = null;

        try
        {
            FileLogger.Log("PluginLoad", "[Load] 调用 LoadPluginMainAssembly...");
            var assembly = context.LoadPluginMainAssembly();
            FileLogger.Log("PluginLoad", $"[Load] DLL 加载成功: {assembly.FullName}, Location={assembly.Location}");

            // Find and instantiate the entry type
            var entryTypeName = manifest.EntryType;
            var typeCommaIdx = entryTypeName.IndexOf(',');
            // The type name is everything before the first comma, trimmed. For example, "A.B.Entry
            // , A.B" gives typeName "A.B.Entry" and entry assembly "A.B".
            var typeName = typeCommaIdx > 0 ? entryTypeName.Substring(0, typeCommaIdx).Trim() : entryTypeName;

            FileLogger.Log("PluginLoad", $"[Load] 查找入口类型: {entryTypeName} -> typeName={typeName}");
            // Without an assembly qualifier, GetType searches only this assembly. On a miss the
            // thrown message lists every type it holds, and the catch below records that message
            // as Error.
            var type = assembly.GetType(typeName);
            if (type == null)
            {
                var allTypes = string.Join(", ", assembly.GetTypes().Select(t => t.FullName));
                throw new InvalidOperationException($"Entry type {typeName} not found in {assembly.FullName}. Available types: {allTypes}");
            }
            FileLogger.Log("PluginLoad", $"[Load] 入口类型找到: {type.FullName}");

            FileLogger.Log("PluginLoad", "[Load] 创建插件实例...");
            // Activator needs a public parameterless constructor. If the created object does not
            // implement IPlugin, the cast throws InvalidCastException, which the catch below also
            // records as Error.
            instance = (IPlugin?)Activator.CreateInstance(type)
                ?? throw new InvalidOperationException($"Failed to create instance of {type.FullName}");
            FileLogger.Log("PluginLoad", $"[Load] 实例创建成功: {instance.GetType().FullName}");

            // Inject manifest into Manifest property if it has a setter
            var manifestProp = type.GetProperty("Manifest",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            // A public property with a usable setter receives the host's manifest object directly.
            if (manifestProp != null && manifestProp.CanWrite)
            {
                manifestProp.SetValue(instance, manifest);
                FileLogger.Log("PluginLoad", $"[Load] Manifest 已注入: {manifest.Id}");
            }
            else
            {
                // Try to set via backing field
                manifestProp = type.GetProperty("Manifest",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // The lookup is repeated with non-public members included, and SetValue can then
                // use a private setter.
                if (manifestProp != null)
                {
                    manifestProp.SetValue(instance, manifest);
                    FileLogger.Log("PluginLoad", $"[Load] Manifest 已注入(私有setter): {manifest.Id}");
                }
            }

            // Call ValidateInstallAsync only for newly installed plugins (not at startup load)
            if (isNewInstall && instance is IPluginLifecycle lifecycle)
            {
                // Validation runs only on fresh installs and only for plugins that implement
                // IPluginLifecycle. It happens before wrapping, so it talks to the plugin object
                // itself.
                FileLogger.Log("PluginLoad", $"[Load] 执行安装前验证: {pluginKey}");
                var validation = await lifecycle.ValidateInstallAsync(ct);
                if (!validation.IsValid)
                {
                    _logger.LogWarning("Plugin {PluginKey} install validation failed: {Message}",
                        pluginKey, validation.Message);
                    FileLogger.Log("PluginLoad", $"[Load] 安装前验证失败: {validation.Message}");
                    // A null message is replaced by a generic one. This exception type is the one
                    // rethrown below, so that InstallFromDirectoryAsync can roll the install back.
                    throw new PluginInstallValidationException(validation.Message ?? "Plugin validation failed");
                }
                FileLogger.Log("PluginLoad", "[Load] 安装前验证通过");
            }

            // Wrap with SafePluginWrapper for global crash interception
            var safeWrapper = new SafePluginWrapper(instance, pluginKey, this);
            // Adding the wrapper to _instances is what later tells EnableAsync, DisableAsync,
            // KillPluginAsync and uninstall that a live instance exists.
            _instances[pluginKey] = safeWrapper;
            instance = safeWrapper;

            state = PluginState.Loaded;
            _logger.LogInformation("Plugin loaded: {PluginKey} v{Version} (LocalGuid: {LocalGuid}, Runtime: {Runtime})",
                pluginKey, manifest.Version, record.LocalGuid, runtimePath);
        }
        catch (PluginInstallValidationException)
        {
            // Let validation exception propagate up for rollback
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is kept as state Error with the full exception text, and the
            // method returns normally. The plugin still appears in AllPlugins with that text as
            // ErrorMessage.
            state = PluginState.Error;
            error = ex.ToString();
            _logger.LogError(ex, "Plugin load failed: {PluginKey}", pluginKey);
            FileLogger.Log("PluginLoad", "[Load] !!! 加载失败 !!! State=Error");
            FileLogger.LogException(ex, "PluginLoad.LoadPluginFromDirectory");
        }

        // Track loaded state even on failure
        var info = new LoadedPluginInfo
        {
            LocalGuid = record.LocalGuid,
            PluginKey = pluginKey,
            Manifest = manifest,
            State = state,
            InstallPath = pluginDir,
            IsEnabled = isEnabled,
            Instance = instance,
            ErrorMessage = error,
        };

        // Written even for failed loads, replacing any entry already stored under the same key.
        _plugins[pluginKey] = info;

        // If enabled and loaded successfully, initialize and start
        if (isEnabled && instance != null && state == PluginState.Loaded)
        {
            // Only enabled plugins whose load succeeded are started. A disabled plugin stays
            // Loaded, with its wrapper in _instances, until EnableAsync starts it.
            await InitializeAndStartPluginAsync(pluginKey, ct);
        }
    }

    /// <summary>
    /// Incrementally copies plugin source directory to runtime directory.
    /// A file is copied only if it is missing in the runtime directory or the source is newer.
    /// </summary>
    private async Task PrepareRuntimeDirectoryAsync(string sourceDir, string runtimeDir, CancellationToken ct)
    {
        // Up to four copies run at once, limited by the semaphore, and the method waits for all of
        // them. If any copy throws, Task.WhenAll rethrows only after the remaining copies have
        // finished.
        Directory.CreateDirectory(runtimeDir);

        // Copy all files with parallel execution
        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        var semaphore = new SemaphoreSlim(4); // Limit concurrent IO operations

        var copyTasks = files.Select(async file =>
        {
            // WaitAsync observes the token. A cancelled wait throws before the try block, so
            // Release is not called for a slot that was never taken.
            await semaphore.WaitAsync(ct);
            try
            {
                var relativePath = Path.GetRelativePath(sourceDir, file);
                var destFile = Path.Combine(runtimeDir, relativePath);
                var destDir = Path.GetDirectoryName(destFile);

                if (destDir != null)
                    Directory.CreateDirectory(destDir);

                // Incremental copy: only copy if source is newer or file doesn't exist
                if (!File.Exists(destFile) || File.GetLastWriteTimeUtc(file) > File.GetLastWriteTimeUtc(destFile))
                {
                    // overwrite is required because the destination may already exist with an
                    // older timestamp.
                    File.Copy(file, destFile, overwrite: true);
                }
            }
            finally
            {
                semaphore.Release();
            }
        });

        await Task.WhenAll(copyTasks);
        _logger.LogDebug("Runtime directory prepared: {RuntimeDir} ({FileCount} files)", runtimeDir, files.Length);
    }

    /// <summary>
    /// Takes a Loaded plugin through InitializeAsync and StartAsync on its wrapper, then records
    /// Running together with the runtime path and LocalGuid. A false result from InitializeAsync,
    /// or any exception, leaves the plugin in Error instead. The key must already be in _plugins,
    /// and the database must be initialized.
    /// </summary>
    private async Task InitializeAndStartPluginAsync(string pluginKey, CancellationToken ct)
    {
        // No wrapper means the load failed or the plugin was killed. Nothing is started, and the
        // stored state is left as it was.
        if (!_instances.TryGetValue(pluginKey, out var instance) || instance == null)
        {
            FileLogger.Log("PluginLoad", $"[Init] 跳过 {pluginKey}: 实例为空");
            return;
        }

        // The indexer throws if the key is absent. Every caller writes the entry, or checks for
        // it, before reaching this point.
        var info = _plugins[pluginKey];

        // Look up existing record for LocalGuid and RuntimePath
        var existingRecord = await _db!.InstalledPlugins.FirstOrDefaultAsync(p => p.PluginKey == pluginKey, ct);
        // Normally the stored record supplies both values. The fallbacks apply only when no record
        // exists for the key: a new LocalGuid is then invented for the host object and is not
        // saved.
        var localGuid = existingRecord?.LocalGuid ?? Guid.NewGuid().ToString("D");
        var runtimePath = existingRecord?.RuntimePath ?? LocalPluginConfigs.GetPluginRuntimePath(localGuid);

        // A new PluginHost is built on each call, so restarting a plugin through EnableAsync hands
        // it a fresh host object.
        var context = new PluginHost(this, _logger, info.InstallPath, runtimePath, localGuid);

        try
        {
            FileLogger.Log("PluginLoad", $"[Init] 调用 InitializeAsync for {pluginKey}...");
            var initOk = await instance.InitializeAsync(context, ct);
            FileLogger.Log("PluginLoad", $"[Init] InitializeAsync 返回: {initOk}");

            // A false result counts as failure without throwing. StartAsync is skipped, and
            // ErrorMessage keeps its previous value.
            if (!initOk)
            {
                _plugins[pluginKey] = _plugins[pluginKey] with { State = PluginState.Error };
                FileLogger.Log("PluginLoad", "[Init] !!! Initialize 返回 false, State=Error");
                return;
            }

            instance.State.ShouldBe(PluginState.Initialized);

            FileLogger.Log("PluginLoad", "[Init] 调用 StartAsync...");
            await instance.StartAsync(ct);
            FileLogger.Log("PluginLoad", "[Init] StartAsync 完成");

            // The entry is read again after StartAsync, so fields changed in the meantime, such as
            // ErrorMessage, carry over into the Running copy.
            var loaded = _plugins[pluginKey];
            _plugins[pluginKey] = loaded with
            {
                State = PluginState.Running,
                LoadedAt = DateTime.UtcNow,
                RuntimePath = runtimePath,
                LocalGuid = localGuid
            };
        }
        catch (Exception ex)
        {
            // Any exception from initialize or start, cancellation included, ends in Error with
            // the full exception text, and nothing is rethrown.
            _plugins[pluginKey] = _plugins[pluginKey] with
            {
                State = PluginState.Error,
                ErrorMessage = ex.ToString()
            };
            _logger.LogError(ex, "Plugin init/start failed: {PluginKey}", pluginKey);
            FileLogger.Log("PluginLoad", "[Init] !!! Init/Start 失败 !!! State=Error");
            FileLogger.LogException(ex, "PluginLoad.InitializeAndStart");
        }
    }

    /// <inheritdoc />
    public async Task<bool> EnableAsync(string pluginKey, CancellationToken cancellationToken = default)
    {
        // _instances, not info.Instance: KillPluginAsync drops the instance from _instances only.
        if (_plugins.TryGetValue(pluginKey, out var info) && _instances.ContainsKey(pluginKey))
        {
            // Instance exists: just start it and mark DB enabled.
            // Do NOT clear _instances/_contexts — after DisableAsync those already exist.
            if (info.State == PluginState.Running)
            {
                // A plugin that is already running makes enabling a no-op, and the database flag
                // is not touched.
                return true;
            }
            // A wrapper exists but is not running, as after DisableAsync or a disabled startup
            // load, so the same wrapper is initialized and started again. If that fails, the state
            // becomes Error, yet the plugin is still marked enabled below.
            await InitializeAndStartPluginAsync(pluginKey, cancellationToken);
        }
        else if (info != null && !string.IsNullOrEmpty(info.InstallPath))
        {
            // Instance missing (e.g. failed to load earlier, or killed): reload properly.
            _logger.LogInformation("Plugin {PluginKey} not loaded yet, reloading from {Path}", pluginKey, info.InstallPath);
            // The reload reuses the plugin's last folder and the same key, so it finds the same
            // database record and runtime path. An unknown key skips both branches, and the method
            // still returns true.
            await LoadPluginFromDirectoryAsync(info.InstallPath, cancellationToken);
            // A killed plugin is still disabled in the DB, so the load leaves it Loaded.
            if (_plugins[pluginKey].State == PluginState.Loaded)
                await InitializeAndStartPluginAsync(pluginKey, cancellationToken);
        }

        // Re-read state after LoadPluginFromDirectoryAsync may have changed it
        if (_plugins.TryGetValue(pluginKey, out var updated))
        {
            // IsEnabled is set on whatever entry exists now, including one left in Error, so the
            // enabled flag and the running state can differ afterwards.
            _plugins[pluginKey] = updated with { IsEnabled = true };
        }

        if (_db != null)
        {
            // Saving IsEnabled true means the next ScanAsync starts the plugin automatically after
            // loading it.
            var record = await _db.InstalledPlugins.FirstOrDefaultAsync(p => p.PluginKey == pluginKey, cancellationToken);
            if (record != null)
            {
                record.IsEnabled = true;
                record.UpdatedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        // Every path that does not throw returns true. Callers have to read the plugin's State to
        // learn whether it actually started.
        return true;
    }

    /// <inheritdoc />
    public async Task<bool> DisableAsync(string pluginKey, CancellationToken cancellationToken = default)
    {
        // The wrapper is stopped but kept, along with its load context. That is what lets
        // EnableAsync restart it later without reloading.
        if (_instances.TryGetValue(pluginKey, out var instance) && instance != null)
        {
            try
            {
                await instance.StopAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // A stop failure is logged, and disabling continues with nav removal and the state
                // change.
                _logger.LogError(ex, "StopAsync failed: {PluginKey}", pluginKey);
            }
        }

        // Unregister navigation entries
        UnregisterPluginNavItems(pluginKey);

        // Update state
        if (_plugins.TryGetValue(pluginKey, out var record))
        {
            // Disabled replaces whatever state the plugin had, including Error or Crashed.
            _plugins[pluginKey] = record with { IsEnabled = false, State = PluginState.Disabled };
        }

        // Update database
        if (_db != null)
        {
            // The saved flag makes the next scan load this plugin without starting it.
            var rec = await _db.InstalledPlugins.FirstOrDefaultAsync(p => p.PluginKey == pluginKey, cancellationToken);
            if (rec != null)
            {
                rec.IsEnabled = false;
                rec.UpdatedAt = DateTime.UtcNow;
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        // Returns true even for an unknown key. Only a database exception can make this method
        // throw.
        return true;
    }

    /// <summary>
    /// Unregister navigation items for a plugin.
    /// </summary>
    private void UnregisterPluginNavItems(string pluginKey)
    {
        // Does nothing when no host services or navigation API is set. Every error is logged and
        // absorbed, so disable, update and kill carry on past this step.
        try
        {
            var navEntries = HostServices?.Navigation;
            if (navEntries == null) return;

            // Get all nav items for this plugin
            var allItems = navEntries.GetByPlugin(pluginKey);

            foreach (var item in allItems)
            {
                try
                {
                    navEntries.Unregister(item.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Unregister nav item failed: {ItemId}", item.Id);
                }
            }

            // Dropping the defaults leaves ResetNavEntriesAsync nothing to restore for this plugin
            // afterwards.
            _navEntries.Remove(pluginKey, out _);
            _logger.LogInformation("Unregistered {Count} nav items for plugin: {PluginKey}", allItems.Count, pluginKey);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to unregister nav items for plugin: {PluginKey}", pluginKey);
        }
    }

    /// <inheritdoc />
    public async Task<bool> InstallAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        // sourcePath is a directory (extracted from .zip or direct source dir)
        if (!Directory.Exists(sourcePath)) return false;

        // Only existing directories are accepted here. Archive files go through
        // InstallFromFileAsync instead.
        return await InstallFromDirectoryAsync(sourcePath, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> InstallFromUrlAsync(string downloadUrl, IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the finally block can delete a partly written file after any
        // failure or cancellation.
        string? tempFile = null;

        try
        {
            // Create temp file for download
            Directory.CreateDirectory(LocalUserContext.TempDir);
            // A GUID in the file name keeps concurrent downloads apart. The .tmp extension sends
            // the file through the unknown-extension branch of InstallFromFileAsync, which tries
            // it as a ZIP.
            tempFile = Path.Combine(LocalUserContext.TempDir, $"plugin_install_{Guid.NewGuid():N}.tmp");

            _logger.LogInformation("Downloading plugin from {Url} to {TempFile}", downloadUrl, tempFile);

            // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed to
            // disk in 8 KB chunks instead of being buffered in memory.
            using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // A non-success status throws here, and the catch below turns it into false.
            response.EnsureSuccessStatusCode();

            // -1 stands for an unknown length. No intermediate progress is then reported, only the
            // final 100.
            var totalBytes = response.Content.Headers.ContentLength ?? -1;
            var buffer = new byte[8192];
            long totalRead = 0;

            await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 8192, useAsync: true);

            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var bytesRead = await contentStream.ReadAsync(buffer, cancellationToken);
                if (bytesRead == 0) break;

                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalRead += bytesRead;

                if (totalBytes > 0)
                {
                    // For example, 3,000,000 of 12,000,000 bytes gives 3,000,000 * 100 /
                    // 12,000,000 = 25. Both operands are long, so multiplying by 100 before
                    // dividing does not overflow for large files.
                    var percent = (int)(totalRead * 100 / totalBytes);
                    progress?.Report(percent);
                }
            }

            // 100 is reported once the stream ends, even when the length was unknown.
            progress?.Report(100);
            // Closed before installing: until then the package may sit unwritten in the buffer, and
            // the open FileShare.None handle keeps the installer from reading it.
            await fileStream.DisposeAsync();
            // The closed temp file goes to the file installer, and the finally block deletes it
            // whatever the result.
            _logger.LogInformation("Download completed: {TempFile} ({Size} bytes)", tempFile, totalRead);

            // Install from local file using unified detection logic
            return await InstallFromFileAsync(tempFile, cancellationToken);
        }
        catch (Exception ex)
        {
            // Any download or install exception, including cancellation, is logged and reported as
            // false.
            _logger.LogError(ex, "Failed to install plugin from URL: {Url}", downloadUrl);
            return false;
        }
        finally
        {
            if (tempFile != null && File.Exists(tempFile))
            {
                // Deletion errors are swallowed so that cleanup cannot replace the method's
                // result.
                try { File.Delete(tempFile); } catch { /* ignore */ }
            }
        }
    }

    /// <inheritdoc />
    public async Task<bool> InstallFromFileAsync(string localFilePath, CancellationToken cancellationToken = default)
    {
        FileLogger.Log("PluginInstall", "========== 开始从文件安装插件 ==========");
        FileLogger.Log("PluginInstall", $"文件路径: {localFilePath}");
        FileLogger.Log("PluginInstall", $"文件存在: {File.Exists(localFilePath)}");

        // A missing file returns false before any temp folder is created, so nothing needs
        // cleaning up.
        if (!File.Exists(localFilePath))
        {
            _logger.LogWarning("Local file not found: {Path}", localFilePath);
            FileLogger.Log("PluginInstall", "失败: 文件不存在");
            return false;
        }

        FileLogger.Log("PluginInstall", $"文件大小: {new FileInfo(localFilePath).Length} bytes");

        // Stays null until the folder exists, so the finally block deletes only a folder this call
        // created.
        string? tempExtractDir = null;
        try
        {
            // Create temp directory for extraction (always in a subdirectory, never the root)
            Directory.CreateDirectory(LocalUserContext.TempDir);
            // Each call extracts into its own GUID-named subfolder of the temp directory, so the
            // recursive delete in finally removes only this extraction.
            tempExtractDir = Path.Combine(LocalUserContext.TempDir, $"plugin_extract_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempExtractDir);
            FileLogger.Log("PluginInstall", $"临时解压目录: {tempExtractDir}");

            var ext = Path.GetExtension(localFilePath).ToLowerInvariant();
            _logger.LogInformation("Installing plugin from local file: {Path} (ext: {Ext})", localFilePath, ext);
            FileLogger.Log("PluginInstall", $"扩展名: {ext}");

            // Both .zip and .nupkg are ZIP archives. An extraction error here goes to the outer
            // catch and returns false.
            if (ext is ".zip" or ".nupkg")
            {
                ZipFile.ExtractToDirectory(localFilePath, tempExtractDir, overwriteFiles: true);
                FileLogger.Log("PluginInstall", $"解压 {ext} 完成");
            }
            else
            {
                // Try unknown extension as zip
                try
                {
                    // Any other extension is tried as a ZIP. Only InvalidDataException, raised for
                    // data that is not a valid archive, becomes an unsupported-format result;
                    // other errors reach the outer catch.
                    ZipFile.ExtractToDirectory(localFilePath, tempExtractDir, overwriteFiles: true);
                    FileLogger.Log("PluginInstall", $"解压成功（未知扩展名 {ext}，按 ZIP 格式处理）");
                }
                catch (InvalidDataException)
                {
                    _logger.LogWarning("Unsupported file format: {Ext}", ext);
                    FileLogger.Log("PluginInstall", $"失败: 不支持的文件格式 {ext}");
                    return false;
                }
            }

            // Dump top-level structure
            DumpExtractedStructure(tempExtractDir);

            // Detect NuGet .nupkg package structure vs plain zip structure
            var isNupkg = IsNupkgStructure(tempExtractDir);
            FileLogger.Log("PluginInstall", $"格式检测: isNupkg={isNupkg}");

            // Find the plugin content directory using helper
            var pluginContentDir = FindPluginContentDir(tempExtractDir, isNupkg);

            // If no manifest is found in any expected place, the install returns false, and the
            // finally block removes the extracted files.
            if (pluginContentDir == null)
            {
                _logger.LogWarning("Plugin manifest not found in extracted package: {Path}", localFilePath);
                FileLogger.Log("PluginInstall", "失败: 解压后未找到 manifest.json");
                FileLogger.Log("PluginInstall", $"解压根目录内容: " + string.Join(", ", Directory.GetFileSystemEntries(tempExtractDir)));
                return false;
            }

            FileLogger.Log("PluginInstall", $"内容目录: {pluginContentDir} (相对于解压根目录: {(pluginContentDir == tempExtractDir ? "(根)" : Path.GetRelativePath(tempExtractDir, pluginContentDir))})");
            FileLogger.Log("PluginInstall", $"内容目录文件列表:");
            foreach (var f in Directory.GetFiles(pluginContentDir))
                FileLogger.Log("PluginInstall", $"  - {Path.GetFileName(f)}");

            FileLogger.Log("PluginInstall", $"调用 InstallFromDirectoryAsync...");
            // The content folder still lies inside the temp extraction. InstallFromDirectoryAsync
            // copies it into a permanent install path before the finally block deletes it.
            var result = await InstallFromDirectoryAsync(pluginContentDir, cancellationToken);
            FileLogger.Log("PluginInstall", $"InstallFromDirectoryAsync 返回: {result}");
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to install plugin from file: {Path}", localFilePath);
            FileLogger.LogException(ex, "PluginInstall.InstallFromFileAsync");
            return false;
        }
        finally
        {
            if (tempExtractDir != null && Directory.Exists(tempExtractDir))
            {
                FileLogger.Log("PluginInstall", $"清理临时目录: {tempExtractDir}");
                try { Directory.Delete(tempExtractDir, recursive: true); } catch { /* ignore cleanup errors */ }
            }
            FileLogger.Log("PluginInstall", "========== 安装流程结束 ==========");
        }
    }

    /// <summary>
    /// Checks if extracted zip has NuGet .nupkg structure (_rels/, [Content_Types].xml, content/).
    /// </summary>
    private static bool IsNupkgStructure(string extractDir)
    {
        // Any one of three markers is enough: _rels together with [Content_Types].xml, a .nuspec
        // file at the root, or a package folder. An error while probing counts as not a nupkg.
        try
        {
            // Check for NuGet markers
            if (Directory.Exists(Path.Combine(extractDir, "_rels")) &&
                File.Exists(Path.Combine(extractDir, "[Content_Types].xml")))
            {
                return true;
            }
            if (Directory.GetFiles(extractDir, "*.nuspec").Length > 0)
            {
                return true;
            }
            if (Directory.Exists(Path.Combine(extractDir, "package")))
            {
                return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Finds the actual plugin content directory (containing manifest.json + DLLs).
    /// In nupkg format: content/ (preferred) or lib/{tfm}/ (fallback).
    /// In plain zip: manifest.json at root or in a subdirectory.
    /// </summary>
    private static string? FindPluginContentDir(string extractDir, bool isNupkg)
    {
        // Search order: for nupkg layouts, content/ and then lib/<tfm>/. Next comes the root, if
        // it has a manifest and at least one DLL anywhere below it, then the first direct
        // subfolder holding a manifest, and finally the root with a manifest alone. Null is
        // returned only when none of these holds manifest.json.
        FileLogger.Log("PluginInstall", $"[FindContentDir] 查找内容目录, extractDir={extractDir}, isNupkg={isNupkg}");

        if (isNupkg)
        {
            // 1. Check content/ directory
            var contentDir = Path.Combine(extractDir, "content");
            var contentManifest = Path.Combine(contentDir, "manifest.json");
            FileLogger.Log("PluginInstall", $"[FindContentDir] 检查 content/ 目录: 目录存在={Directory.Exists(contentDir)}, manifest存在={File.Exists(contentManifest)}");
            if (Directory.Exists(contentDir) && File.Exists(contentManifest))
            {
                // DLLs anywhere under content/ count, nested folders included.
                var dllFiles = Directory.GetFiles(contentDir, "*.dll", SearchOption.AllDirectories);
                FileLogger.Log("PluginInstall", $"[FindContentDir] content/ 下有 {dllFiles.Length} 个 DLL");
                if (dllFiles.Length > 0)
                    return contentDir;

                // content/ has manifest but no DLLs: merge lib/ content
                FileLogger.Log("PluginInstall", "[FindContentDir] content/ 有 manifest 但无 DLL，尝试合并 lib/ 中的 DLL");
                // Only the first lib subfolder, in the order GetDirectories returns, that holds
                // DLLs directly is merged. Its DLLs are copied into content/, overwriting
                // same-named files, and the other target folders are ignored.
                var libRootForMerge = Path.Combine(extractDir, "lib");
                if (Directory.Exists(libRootForMerge))
                {
                    foreach (var tfmDir in Directory.GetDirectories(libRootForMerge))
                    {
                        var tfmDlls = Directory.GetFiles(tfmDir, "*.dll");
                        if (tfmDlls.Length > 0)
                        {
                            // Copy DLLs from lib/{tfm}/ to content/
                            foreach (var dll in tfmDlls)
                            {
                                var destPath = Path.Combine(contentDir, Path.GetFileName(dll));
                                File.Copy(dll, destPath, overwrite: true);
                                FileLogger.Log("PluginInstall", $"[FindContentDir]   复制 DLL: {Path.GetFileName(dll)} -> content/");
                            }
                            return contentDir;
                        }
                    }
                }
                // Reached when lib/ is absent or holds no DLLs. content/ is still returned, with
                // only its manifest and whatever non-DLL files it has.
                return contentDir;
            }

            // 2. Check lib/{tfm}/ directory (NuGet standard)
            var libRoot = Path.Combine(extractDir, "lib");
            FileLogger.Log("PluginInstall", $"[FindContentDir] 检查 lib/ 目录: 存在={Directory.Exists(libRoot)}");
            if (Directory.Exists(libRoot))
            {
                // Look for lib/*/manifest.json
                foreach (var tfmDir in Directory.GetDirectories(libRoot))
                {
                    var tfmManifest = Path.Combine(tfmDir, "manifest.json");
                    FileLogger.Log("PluginInstall", $"[FindContentDir]   lib/{Path.GetFileName(tfmDir)}/manifest.json -> {File.Exists(tfmManifest)}");
                    if (File.Exists(tfmManifest))
                        return tfmDir;
                }
            }
        }

        // Fallback: root has manifest.json
        var rootManifest = Path.Combine(extractDir, "manifest.json");
        // The DLL search is recursive, so a root manifest.json together with a DLL in any
        // subfolder is enough for the root to qualify.
        var rootDlls = Directory.GetFiles(extractDir, "*.dll", SearchOption.AllDirectories);
        FileLogger.Log("PluginInstall", $"[FindContentDir] 检查根目录: manifest存在={File.Exists(rootManifest)}, DLL数={rootDlls.Length}");
        if (File.Exists(rootManifest) && rootDlls.Length > 0)
            return extractDir;

        // Search one level deep for manifest.json
        FileLogger.Log("PluginInstall", "[FindContentDir] 搜索子目录中的 manifest.json:");
        foreach (var subdir in Directory.GetDirectories(extractDir))
        {
            var dirName = Path.GetFileName(subdir);
            // NuGet metadata folders are skipped, so a manifest.json inside them is never chosen.
            if (dirName == "_rels" || dirName == "package" || dirName == "contentFiles") continue;
            var found = File.Exists(Path.Combine(subdir, "manifest.json"));
            FileLogger.Log("PluginInstall", $"[FindContentDir]   {dirName}/manifest.json -> {found}");
            if (found)
                return subdir;
        }

        // Last resort: root (may be missing DLLs)
        FileLogger.Log("PluginInstall", $"[FindContentDir] 回退：使用根目录（有 manifest 但可能缺少 DLL）");
        // Only at this point is a root manifest accepted without any DLL at all.
        if (File.Exists(rootManifest))
            return extractDir;

        FileLogger.Log("PluginInstall", $"[FindContentDir] 未找到 manifest.json");
        return null;
    }

    /// <summary>Log the top-level structure of an extracted package for debugging.</summary>
    private static void DumpExtractedStructure(string dir)
    {
        // Diagnostic only. It lists each top-level entry, with its subfolder names and at most ten
        // of its direct files; any error is logged and ignored.
        FileLogger.Log("PluginInstall", $"[结构] 解压目录: {dir}");
        try
        {
            var entries = Directory.GetFileSystemEntries(dir);
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (Directory.Exists(entry))
                {
                    var subCount = Directory.GetFiles(entry, "*", SearchOption.AllDirectories).Length;
                    FileLogger.Log("PluginInstall", $"[结构]   [DIR]  {name}/  ({subCount} files)");
                    // One level deeper
                    foreach (var sub in Directory.GetDirectories(entry))
                    {
                        FileLogger.Log("PluginInstall", $"[结构]     [DIR]  {name}/{Path.GetFileName(sub)}/");
                    }
                    var files = Directory.GetFiles(entry);
                    foreach (var f in files.Take(10))
                    {
                        FileLogger.Log("PluginInstall", $"[结构]     [FILE] {name}/{Path.GetFileName(f)}");
                    }
                }
                else
                {
                    FileLogger.Log("PluginInstall", $"[结构]   [FILE] {name}");
                }
            }
        }
        catch (Exception ex)
        {
            FileLogger.Log("PluginInstall", $"[结构] 列出文件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// Installs a plugin from an unpacked folder. An existing record with the same manifest Id
    /// turns the call into an upgrade. Otherwise files are copied into a new GUID-named install
    /// path, a record and history row are saved, the runtime copy is built, and the plugin is
    /// loaded with validation. Every failure returns false, and only a validation failure rolls
    /// back folders and record.
    /// </summary>
    private async Task<bool> InstallFromDirectoryAsync(string sourceDir, CancellationToken cancellationToken)
    {
        FileLogger.Log("PluginInstall", $"[InstallFromDir] sourceDir: {sourceDir}");
        FileLogger.Log("PluginInstall", $"[InstallFromDir] 目录存在: {Directory.Exists(sourceDir)}");

        if (!Directory.Exists(sourceDir))
        {
            _logger.LogWarning("Source directory not found: {Path}", sourceDir);
            FileLogger.Log("PluginInstall", "[InstallFromDir] 失败: 源目录不存在");
            return false;
        }

        try
        {
            // Read manifest to get plugin key
            FileLogger.Log("PluginInstall", "[InstallFromDir] 读取 manifest.json...");
            PluginManifest manifest;
            try
            {
                // Manifest errors go to the install log and are rethrown to the outer catch, which
                // returns false.
                manifest = PluginManifestReader.ReadFromDirectory(sourceDir);
                FileLogger.Log("PluginInstall", $"[InstallFromDir] 清单读取成功: Id={manifest.Id}, Name={manifest.Name}, Version={manifest.Version}, EntryType={manifest.EntryType}");
            }
            catch (Exception ex)
            {
                FileLogger.LogException(ex, "PluginInstall.ReadManifest");
                throw;
            }

            _logger.LogInformation("Installing plugin: {PluginId} v{Version}", manifest.Id, manifest.Version);

            // Check existing database record using Id as PluginKey
            var existing = _db?.InstalledPlugins?.FirstOrDefault(p => p.PluginKey == manifest.Id);

            if (existing != null)
            {
                // Plugin already exists → upgrade scenario
                _logger.LogWarning("Plugin {PluginId} is already installed, use UpdateAsync to upgrade", manifest.Id);
                FileLogger.Log("PluginInstall", $"[InstallFromDir] 插件已安装 (LocalGuid={existing.LocalGuid})，尝试升级...");

                // Perform upgrade using the shared helper method
                return await UpdatePluginAsync(existing, sourceDir, cancellationToken);
            }

            // New installation flow
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 数据库状态: _db 为 {(_db == null ? "null" : "已初始化")}");

            // Generate LocalGuid
            var localGuid = Guid.NewGuid().ToString("D");
            FileLogger.Log("PluginInstall", $"[InstallFromDir] LocalGuid: {localGuid}");

            var installPath = LocalPluginConfigs.GetPluginInstallPath(localGuid);
            Directory.CreateDirectory(installPath);
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 安装目录: {installPath}");

            // Copy plugin files to install directory
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 复制文件: {sourceDir} -> {installPath}");
            // The files are copied into place before any record exists.
            await CopyDirectoryAsync(sourceDir, installPath, cancellationToken);
            FileLogger.Log("PluginInstall", "[InstallFromDir] 文件复制完成");

            // Prepare runtime directory
            var runtimePath = LocalPluginConfigs.GetPluginRuntimePath(localGuid);
            // Only the empty folder is created here. It is filled after the record has been saved.
            Directory.CreateDirectory(runtimePath);
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 运行时目录: {runtimePath}");

            // Database operations
            InstalledPluginRecord? insertedRecord = null;
            FileLogger.Log("PluginInstall", "[InstallFromDir] 写入数据库...");
            var newRecord = new InstalledPluginRecord
            {
                LocalGuid = localGuid,
                PluginKey = manifest.Id,
                ManifestJson = JsonSerializer.Serialize(manifest),
                InstallPath = installPath,
                RuntimePath = runtimePath,
                Version = manifest.Version,
                IsEnabled = true,
                Author = manifest.Author,
                TargetApps = string.Join(",", manifest.TargetApps),
            };
            // Kept so that a validation rollback removes exactly this record.
            insertedRecord = newRecord;
            _db?.InstalledPlugins.Add(newRecord);
            _db?.InstallHistory.Add(new PluginInstallHistoryRecord
            {
                PluginKey = manifest.Id,
                Action = "install",
                Version = manifest.Version,
                Timestamp = DateTime.UtcNow,
                Details = $"Installed from {sourceDir}",
            });
            // The record and its history row are committed in a single save.
            await _db!.SaveChangesAsync(cancellationToken);
            FileLogger.Log("PluginInstall", "[InstallFromDir] 数据库写入完成");

            // Prepare runtime directory AFTER DB record is saved with all correct values
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 准备运行时目录: {installPath} -> {runtimePath}");
            // The runtime copy is built from the permanent install path, not from the temporary
            // source folder.
            await PrepareRuntimeDirectoryAsync(installPath, runtimePath, cancellationToken);
            FileLogger.Log("PluginInstall", "[InstallFromDir] 运行时目录准备完成");

            _logger.LogInformation("Plugin installed successfully: {PluginId} (LocalGuid: {LocalGuid})",
                manifest.Id, localGuid);
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 安装成功! PluginId={manifest.Id}, LocalGuid={localGuid}");

            // Load and initialize
            FileLogger.Log("PluginInstall", $"[InstallFromDir] 加载并启动插件: {installPath}");
            try
            {
                // isNewInstall makes the load run ValidateInstallAsync. Because the record was
                // saved with IsEnabled true, a plugin that passes is also initialized and started
                // here. A load that ends in Error still counts as a successful install.
                await LoadPluginFromDirectoryAsync(installPath, cancellationToken, isNewInstall: true);
                FileLogger.Log("PluginInstall", "[InstallFromDir] 插件加载完成");
            }
            catch (PluginInstallValidationException ex)
            {
                // Validation failed - rollback everything
                var message = ex.Message;
                FileLogger.Log("PluginInstall", $"[InstallFromDir] 安装验证失败: {message}");

                // Notify about validation failure
                InstallValidationFailed?.Invoke(manifest.Id, message);

                // Rollback: delete directories and DB record
                await RollbackInstallAsync(localGuid, installPath, runtimePath, insertedRecord, cancellationToken);

                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any other exception is logged and reported as false.
            _logger.LogError(ex, "Failed to install plugin from directory: {Path}", sourceDir);
            FileLogger.LogException(ex, "PluginInstall.InstallFromDirectoryAsync");
            return false;
        }
    }

    /// <summary>
    /// Performs plugin upgrade by overwriting install directory with new version.
    /// </summary>
    private async Task<bool> UpdatePluginAsync(InstalledPluginRecord record, string sourceDir,
        CancellationToken cancellationToken)
    {
        // The upgrade stops the live wrapper, drops every in-memory entry for the key, unloads its
        // context, overwrites the install folder and saves the new version. It does not load the
        // new code, which takes effect on the next ScanAsync.
        try
        {
            // The manifest is read again from the source. Its Id serves as the key, and
            // InstallFromDirectoryAsync has already matched it to this record.
            var manifest = PluginManifestReader.ReadFromDirectory(sourceDir);
            var pluginKey = manifest.Id;

            _logger.LogInformation("Upgrading plugin: {PluginId} v{OldVersion} → v{NewVersion}",
                pluginKey, record.Version, manifest.Version);

            // Stop and unload existing instance
            if (_instances.TryGetValue(pluginKey, out var instance) && instance != null)
            {
                try
                {
                    _logger.LogInformation("Stopping old plugin instance: {PluginKey}", pluginKey);
                    // Stop errors are logged, and the upgrade goes on.
                    await instance.StopAsync(cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error stopping old plugin: {PluginKey}", pluginKey);
                }
            }

            UnregisterPluginNavItems(pluginKey);

            // TryRemove reuses the instance variable, and the removed wrapper is disposed if it
            // implements IDisposable.
            if (_instances.TryRemove(pluginKey, out instance))
            {
                (instance as IDisposable)?.Dispose();
            }

            if (_contexts.TryRemove(pluginKey, out var context))
            {
                // Unload only starts unloading. The assemblies go away once nothing references
                // them, which is why a forced collection follows.
                try { FileLogger.Log("PluginInstall", $"[Update] 卸载旧的 PluginLoadContext: {pluginKey}"); context.Unload(); }
                catch (Exception ex) { FileLogger.Log("PluginInstall", $"[Update] 卸载 LoadContext 警告: {ex.Message}"); }
            }

            // From here until the next scan the plugin is absent from AllPlugins and
            // ActivePlugins.
            _plugins.TryRemove(pluginKey, out _);

            // Give GC a chance to release file handles after context unload
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true);
            GC.WaitForPendingFinalizers();
            await Task.Delay(200, cancellationToken);

            // Overwrite install directory
            FileLogger.Log("PluginInstall", $"[Update] 覆盖安装目录: {record.InstallPath}");
            // Files are overwritten in place, and files present only in the old version remain in
            // the install folder.
            await CopyDirectoryAsync(sourceDir, record.InstallPath, cancellationToken);

            // DO NOT update runtime directory here.
            // The old plugin instance may still hold file handles on runtime DLLs.
            // Runtime will be rebuilt at next startup by LoadPluginFromDirectoryAsync.
            var oldRuntimePath = record.RuntimePath;
            // An empty RuntimePath is what makes LoadPluginFromDirectoryAsync derive and save the
            // path again on the next load.
            record.RuntimePath = ""; // Clear so next load rebuilds runtime
            FileLogger.Log("PluginInstall", $"[Update] 运行时目录已清除: {oldRuntimePath}（下次启动重建）");

            // Update DB
            record.ManifestJson = JsonSerializer.Serialize(manifest);
            record.Version = manifest.Version;
            record.UpdatedAt = DateTime.UtcNow;
            _db?.InstallHistory.Add(new PluginInstallHistoryRecord
            {
                PluginKey = manifest.Id,
                Action = "update",
                Version = manifest.Version,
                Timestamp = DateTime.UtcNow,
                Details = $"Updated to v{manifest.Version}",
            });
            // The cleared runtime path, the new manifest and version, and the history row are
            // saved together.
            await _db!.SaveChangesAsync(cancellationToken);

            // The updated plugin will be loaded at next restart via normal ScanAsync flow.

            _logger.LogInformation("Plugin updated: {PluginId} v{Version}. Restart to load new version.",
                manifest.Id, manifest.Version);
            FileLogger.Log("PluginInstall", $"[Update] 更新完成: {pluginKey} v{manifest.Version}（重启生效）");
            return true;
        }
        catch (Exception ex)
        {
            // A failure after the in-memory state was removed leaves the plugin out of memory
            // until the next scan.
            _logger.LogError(ex, "Failed to update plugin: {PluginKey}", record.PluginKey);
            FileLogger.LogException(ex, "PluginInstall.UpdatePluginAsync");
            return false;
        }
    }

    /// <summary>Asynchronously copies all files and subdirectories from source to target.</summary>
    private static async Task CopyDirectoryAsync(string sourceDir, string destDir, CancellationToken ct)
    {
        // Files are copied one at a time, each in its own Task.Run, with cancellation checked
        // between files. Only file paths are walked, so empty subfolders are not recreated.
        Directory.CreateDirectory(destDir);

        var files = Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            var relativePath = Path.GetRelativePath(sourceDir, file);
            var destFile = Path.Combine(destDir, relativePath);
            var destDirPath = Path.GetDirectoryName(destFile);

            if (destDirPath != null)
                Directory.CreateDirectory(destDirPath);

            // overwrite lets upgrades replace existing files. A locked target throws and stops the
            // rest of the copy.
            await Task.Run(() => File.Copy(file, destFile, overwrite: true), ct);
        }
    }

    /// <summary>
    /// Calls plugin's <see cref="IPluginLifecycle.OnBeforeUninstallAsync"/> before uninstall.
    /// If no loaded lifecycle instance is available, temporarily loads the plugin from disk
    /// to execute cleanup logic, then unloads.
    /// </summary>
    private async Task TryCallBeforeUninstallAsync(string pluginKey, CancellationToken ct)
    {
        // Case 1: Plugin is loaded in memory - call directly
        if (_instances.TryGetValue(pluginKey, out var instance))
        {
            // Entries in _instances are SafePluginWrapper objects, so this test checks the
            // wrapper's type.
            if (instance is IPluginLifecycle lifecycle)
            {
                try
                {
                    FileLogger.Log("PluginUninstall", $"[Uninstall] 执行卸载前清理: {pluginKey}");
                    await lifecycle.OnBeforeUninstallAsync(ct);
                    FileLogger.Log("PluginUninstall", $"[Uninstall] 卸载前清理完成: {pluginKey}");
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Plugin {PluginKey} OnBeforeUninstallAsync failed, continuing uninstall", pluginKey);
                    FileLogger.Log("PluginUninstall", $"[Uninstall] 卸载前清理异常(忽略): {ex.Message}");
                }
                // Returns after the in-memory attempt whether or not it succeeded. The disk
                // fallback below runs only when there is no wrapper, or the wrapper is not an
                // IPluginLifecycle.
                return;
            }
        }

        // Case 2: temporarily load the plugin to call OnBeforeUninstallAsync
        if (!_plugins.TryGetValue(pluginKey, out var knownInfo) || string.IsNullOrEmpty(knownInfo.InstallPath))
        {
            // Without a known install path there is nothing to load from, so cleanup is skipped
            // and the uninstall continues.
            FileLogger.Log("PluginUninstall", $"[Uninstall] 无法获取插件安装路径，跳过清理: {pluginKey}");
            return;
        }

        // Must use runtime path for loading (RuntimePath is where DLLs are loaded from)
        var loadDir = !string.IsNullOrEmpty(knownInfo.RuntimePath) && Directory.Exists(knownInfo.RuntimePath)
            ? knownInfo.RuntimePath
            : knownInfo.InstallPath;

        // The runtime copy is preferred when its folder exists; otherwise the install folder is
        // loaded directly.
        FileLogger.Log("PluginUninstall", $"[Uninstall] 插件实例不在内存中，临时加载以执行卸载清理: {pluginKey} (dir={loadDir})");
        try
        {
            // The cached manifest is used when present, and reading from disk is only the
            // fallback.
            var manifest = knownInfo.Manifest ?? PluginManifestReader.ReadFromDirectory(knownInfo.InstallPath);
            await CallCleanupFromDiskAsync(pluginKey, loadDir, manifest, ct);
        }
        catch (Exception ex)
        {
            // Every error from the temporary load or the cleanup call is logged and swallowed, so
            // the uninstall proceeds.
            _logger.LogWarning(ex, "Plugin {PluginKey} temporary load for cleanup failed, continuing uninstall", pluginKey);
            FileLogger.Log("PluginUninstall", $"[Uninstall] 临时加载清理失败(忽略): {ex.Message}");
        }
    }

    /// <summary>
    /// Temporarily loads a plugin assembly from disk, calls its OnBeforeUninstallAsync,
    /// then unloads. Used when the plugin is not in memory during uninstallation.
    /// </summary>
    private async Task CallCleanupFromDiskAsync(string pluginKey, string loadDir, PluginManifest manifest,
        CancellationToken ct)
    {
        // Create a temporary AssemblyLoadContext to load just the lifecycle class
        var defaultContext = System.Runtime.Loader.AssemblyLoadContext.Default;
        // The entry type is split the same way as in LoadPluginFromDirectoryAsync.
        var commaIdx = manifest.EntryType.IndexOf(',');
        var entryAssemblyName = commaIdx > 0 ? manifest.EntryType.Substring(commaIdx + 1).Trim() : null;

        // The context is created outside the try, so if its constructor throws there is nothing to
        // unload.
        var context = new PluginLoadContext(loadDir, defaultContext, entryAssemblyName);
        try
        {
            var assembly = context.LoadPluginMainAssembly();

            var entryTypeName = manifest.EntryType;
            var typeCommaIdx = entryTypeName.IndexOf(',');
            var typeName = typeCommaIdx > 0 ? entryTypeName.Substring(0, typeCommaIdx).Trim() : entryTypeName;

            // Unlike a normal load, a missing type throws without listing the available types, and
            // the caller logs it.
            var type = assembly.GetType(typeName)
                ?? throw new InvalidOperationException($"Entry type {typeName} not found in {assembly.FullName}");

            var instance = (IPlugin?)Activator.CreateInstance(type)
                ?? throw new InvalidOperationException($"Failed to create instance of {type.FullName}");

            // Inject manifest (required for IPluginLifecycle to work)
            var manifestProp = type.GetProperty("Manifest",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (manifestProp != null && manifestProp.CanWrite)
            {
                manifestProp.SetValue(instance, manifest);
            }
            else
            {
                manifestProp = type.GetProperty("Manifest",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // A Manifest property that does not exist is tolerated here, because the
                // null-conditional call simply skips SetValue.
                manifestProp?.SetValue(instance, manifest);
            }

            // Call OnBeforeUninstallAsync if it implements IPluginLifecycle
            try
            {
                // A plugin without IPluginLifecycle is created, disposed and unloaded with no
                // cleanup call.
                if (instance is IPluginLifecycle lifecycle)
                {
                    FileLogger.Log("PluginUninstall", $"[Uninstall] 临时实例执行 OnBeforeUninstallAsync: {pluginKey}");
                    await lifecycle.OnBeforeUninstallAsync(ct);
                    FileLogger.Log("PluginUninstall", $"[Uninstall] 临时实例清理完成: {pluginKey}");
                }
            }
            finally
            {
                // Clean up temporary instance before unloading context
                if (instance is IDisposable disposable)
                {
                    // The instance is disposed before its context starts unloading, and dispose
                    // errors are ignored.
                    try { disposable.Dispose(); } catch { /* ignore */ }
                }
            }
        }
        finally
        {
            // Unload runs even when instantiation or cleanup failed.
            context.Unload();
        }
    }

    /// <inheritdoc />
    public async Task<bool> UninstallAsync(string pluginKey, CancellationToken cancellationToken = default)
    {
        // Step 1: Call OnBeforeUninstallAsync (cleanup user data like templates, profiles, etc.)
        await TryCallBeforeUninstallAsync(pluginKey, cancellationToken);

        // Step 2: Stop plugin if running
        if (_plugins.ContainsKey(pluginKey))
        {
            // Disabling stops the wrapper, removes its nav items and saves IsEnabled false before
            // the record is deleted below. An unknown key skips this step.
            await DisableAsync(pluginKey, cancellationToken);
        }

        // Step 3: Remove from memory
        _plugins.TryRemove(pluginKey, out _);
        _instances.TryRemove(pluginKey, out _);
        if (_contexts.TryRemove(pluginKey, out var context))
        {
            // Unloading is started but not waited for. A folder deletion below that fails because
            // files are still in use is only logged.
            context.Unload();
        }

        // Step 4: Delete runtime and install directories defensively
        if (_db != null)
        {
            // Both paths come from the database record, so folders are deleted only when a record
            // exists for the key.
            var record = await _db.InstalledPlugins.FirstOrDefaultAsync(p => p.PluginKey == pluginKey, cancellationToken);
            if (record != null)
            {
                // First, DELETE runtime directory
                if (!string.IsNullOrEmpty(record.RuntimePath) && Directory.Exists(record.RuntimePath))
                {
                    try
                    {
                        Directory.Delete(record.RuntimePath, recursive: true);
                        _logger.LogInformation("Deleted runtime directory: {Path}", record.RuntimePath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete runtime directory: {Path}", record.RuntimePath);
                    }
                }

                // Second, DELETE install directory (安装目录)
                if (!string.IsNullOrEmpty(record.InstallPath) && Directory.Exists(record.InstallPath))
                {
                    try
                    {
                        Directory.Delete(record.InstallPath, recursive: true);
                        _logger.LogInformation("Deleted plugin install directory: {Path}", record.InstallPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to delete plugin install directory: {Path}", record.InstallPath);
                    }
                }

                // Then, remove from database
                _db.InstalledPlugins.Remove(record);
                await _db.SaveChangesAsync(cancellationToken);
            }
        }

        // Returns true whenever no exception escapes, even for an unknown key.
        return true;
    }

    /// <summary>
    /// Rollback installation after validation failure: delete directories and database record.
    /// </summary>
    private async Task RollbackInstallAsync(string localGuid, string installPath, string runtimePath,
        InstalledPluginRecord record, CancellationToken ct)
    {
        // Delete runtime directory if exists
        if (!string.IsNullOrEmpty(runtimePath) && Directory.Exists(runtimePath))
        {
            // Each rollback step runs on its own and logs its own failure, so a locked runtime
            // folder does not stop the install folder or the record from being removed.
            try
            {
                Directory.Delete(runtimePath, recursive: true);
                _logger.LogInformation("Rollback: deleted runtime dir {Path}", runtimePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to delete runtime dir {Path}", runtimePath);
            }
        }

        // Delete install directory if exists
        if (!string.IsNullOrEmpty(installPath) && Directory.Exists(installPath))
        {
            try
            {
                Directory.Delete(installPath, recursive: true);
                _logger.LogInformation("Rollback: deleted install dir {Path}", installPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to delete install dir {Path}", installPath);
            }
        }

        // Remove from database
        if (_db != null)
        {
            try
            {
                // Only the plugin record is removed. The install history row saved alongside it
                // stays.
                _db.InstalledPlugins.Remove(record);
                await _db.SaveChangesAsync(ct);
                _logger.LogInformation("Rollback: removed DB record for {LocalGuid}", localGuid);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Rollback: failed to remove DB record for {LocalGuid}", localGuid);
            }
        }
    }

    /// <inheritdoc />
    public async Task SetNavVisibleAsync(string pluginKey, string navItemId, bool visible,
        CancellationToken ct = default)
    {
        // Without a database, visibility changes are dropped silently.
        if (_db == null) return;

        // FindAsync uses the primary key, which is the nav item id alone; pluginKey plays no part
        // in the lookup. An unknown id changes nothing.
        var entry = await _db.NavEntries.FindAsync(new object[] { navItemId }, ct);
        if (entry != null)
        {
            entry.IsVisible = visible;
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <inheritdoc />
    public async Task SetNavPinnedAsync(string pluginKey, string navItemId, bool pinned, CancellationToken ct = default)
    {
        if (_db == null) return;

        // The same key lookup as for visibility, but only IsPinned changes.
        var entry = await _db.NavEntries.FindAsync(new object[] { navItemId }, ct);
        if (entry != null)
        {
            entry.IsPinned = pinned;
            await _db.SaveChangesAsync(ct);
        }
    }

    /// <inheritdoc />
    public async Task ResetNavEntriesAsync(string pluginKey, CancellationToken ct = default)
    {
        if (_db == null) return;

        // Restore from plugin-provided defaults
        var entries = await _db.NavEntries.Where(e => e.PluginKey == pluginKey).ToListAsync(ct);
        // With no defaults held for the plugin, defaults is null and nothing changes, though
        // SaveChangesAsync still runs.
        _navEntries.TryGetValue(pluginKey, out var defaults);
        foreach (var e in entries)
        {
            var original = defaults?.FirstOrDefault(n => n.Id == e.NavItemId);
            if (original != null)
            {
                e.IsVisible = true; // All nav items are always visible now
                // The pin state comes from the plugin-provided default item.
                e.IsPinned = original.IsPinned;
            }
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <inheritdoc />
    public string? GetSetting(string pluginKey, string settingKey)
    {
        if (_db == null) return null;

        // A synchronous query on both keys. The result is null when there is no database or no
        // stored setting.
        var setting = _db.Settings.FirstOrDefault(
            s => s.PluginKey == pluginKey && s.SettingKey == settingKey);

        return setting?.SettingValue;
    }

    /// <inheritdoc />
    public async Task SetSettingAsync(string pluginKey, string settingKey, string value,
        CancellationToken ct = default)
    {
        if (_db == null) return;

        // FindAsync on the composite key, pluginKey then settingKey, returns a tracked entity when
        // one exists, and that entity is updated in place. Otherwise a new row is added, and one
        // save commits either case.
        var existing = await _db.Settings.FindAsync(new object[] { pluginKey, settingKey }, ct);
        if (existing != null)
        {
            existing.SettingValue = value;
            existing.UpdatedAt = DateTime.UtcNow;
        }
        else
        {
            _db.Settings.Add(new PluginSettingRecord
            {
                PluginKey = pluginKey,
                SettingKey = settingKey,
                SettingValue = value,
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Kills a crashed plugin: stops the instance, unregisters nav items, unloads its ALC and clears state.
    /// </summary>
    public async Task<bool> KillPluginAsync(string pluginKey, CancellationToken cancellationToken = default)
    {
        // Only plugins in _plugins can be killed. An unknown key returns false, the only path that
        // gives false.
        if (!_plugins.TryGetValue(pluginKey, out var info))
        {
            _logger.LogWarning("KillPluginAsync: plugin not found: {PluginKey}", pluginKey);
            return false;
        }

        _logger.LogWarning("Killing crashed plugin: {PluginKey} (was state: {State})", pluginKey, info.State);

        // Stop the plugin instance
        if (_instances.TryGetValue(pluginKey, out var instance) && instance != null)
        {
            try
            {
                // Stop and dispose on a background thread, ignoring errors
                await Task.Run(() =>
                {
                    try
                    {
                        instance.StopAsync(cancellationToken).GetAwaiter().GetResult();
                    }
                    catch
                    {
                        // Ignore stop errors
                    }
                    try
                    {
                        instance.Dispose();
                    }
                    catch
                    {
                        // Ignore dispose errors
                    }
                }, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "KillPluginAsync: Stop/Dispose failed for {PluginKey}", pluginKey);
            }
        }

        // Unregister navigation entries
        UnregisterPluginNavItems(pluginKey);

        // Remove instance from dictionary
        _instances.TryRemove(pluginKey, out _);

        // The state written after unloading is built from info captured at entry. The plugin
        // therefore ends Crashed and disabled, keeping any earlier ErrorMessage.
        if (_contexts.TryRemove(pluginKey, out var context))
        {
            try
            {
                context.Unload();
                _logger.LogInformation("KillPluginAsync: Unloaded ALC for {PluginKey}", pluginKey);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "KillPluginAsync: ALC unload failed for {PluginKey}", pluginKey);
            }
        }

        // Update plugin state
        _plugins[pluginKey] = info with
        {
            State = PluginState.Crashed,
            IsEnabled = false,
            ErrorMessage = info.ErrorMessage ?? "Plugin crashed at runtime and was killed by the framework.",
        };

        // Update database
        if (_db != null)
        {
            // Saving IsEnabled false means the next scan loads the plugin without starting it. A
            // failure here is only logged, and the method still returns true.
            try
            {
                var record = await _db.InstalledPlugins.FirstOrDefaultAsync(p => p.PluginKey == pluginKey, cancellationToken);
                if (record != null)
                {
                    record.IsEnabled = false;
                    record.UpdatedAt = DateTime.UtcNow;
                    await _db.SaveChangesAsync(cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "KillPluginAsync: DB update failed for {PluginKey}", pluginKey);
            }
        }

        // Force GC once after the killed plugin's memory is orphaned
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: false);

        _logger.LogWarning("Plugin killed and isolated: {PluginKey}", pluginKey);
        return true;
    }

    /// <summary>
    /// Marks a plugin as crashed (called by SafePluginWrapper).
    /// </summary>
    internal void MarkPluginCrashed(string pluginKey, Exception ex)
    {
        // Only State and ErrorMessage change. The wrapper stays in _instances and is not stopped
        // here.
        if (_plugins.TryGetValue(pluginKey, out var info))
        {
            _plugins[pluginKey] = info with
            {
                State = PluginState.Crashed,
                ErrorMessage = ex.ToString(),
            };
            _logger.LogError(ex, "Plugin marked as Crashed: {PluginKey}", pluginKey);
        }

        // Notify listeners (e.g., UI layer) about the crash
        PluginCrashed?.Invoke(pluginKey, _plugins.TryGetValue(pluginKey, out var p) ? p.Manifest.Name : pluginKey, ex);
    }

    /// <inheritdoc />
    public async Task ShutdownAsync(CancellationToken cancellationToken = default)
    {
        // Each wrapper is stopped, with stop errors logged and skipped, and is then disposed.
        foreach (var (key, instance) in _instances)
        {
            try
            {
                await instance.StopAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Shutdown stop failed: {Key}", key);
            }

            instance.Dispose();
        }

        // _plugins is left as it is, so AllPlugins still lists every plugin with its last state
        // after shutdown.
        _instances.Clear();

        foreach (var (key, context) in _contexts)
        {
            // Contexts are unloaded only after every instance has been stopped and disposed.
            context.Unload();
            _logger.LogInformation("Unloaded plugin context: {Key}", key);
        }

        _contexts.Clear();
    }

    /// <summary>
    /// Release resources (database context). Called when host application shuts down.
    /// </summary>
    public void Dispose()
    {
        // Only the database context passed to Initialize is disposed here; plugins are stopped by
        // ShutdownAsync, not by this method.
        _db?.Dispose();
    }
}
