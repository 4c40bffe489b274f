/*
 * Loads a plugin's assemblies from its runtime directory into a collectible context, one per
 * plugin directory. The constructor picks a main DLL to build a dependency resolver, and
 * LoadPluginMainAssembly picks it again the same way and loads it. When a reference can't be
 * resolved otherwise, OnResolving tries, in order, the directory root, any subdirectory, the
 * resolver, a libs folder and finally the host context. Assemblies whose names start with the
 * host's framework, client or UI prefixes are left to the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

namespace GardeTro.Plugins.Framework;

public sealed class PluginLoadContext : AssemblyLoadContext
{
    private readonly string _pluginRuntimeDir;
    private readonly AssemblyDependencyResolver _resolver;
    private readonly AssemblyLoadContext _hostContext;
    private readonly string? _entryAssemblyName;

    public PluginLoadContext(string pluginRuntimeDir, AssemblyLoadContext hostContext, string? entryAssemblyName = null) : base(isCollectible: true)
    {
        _pluginRuntimeDir = pluginRuntimeDir;
        _hostContext = hostContext;
        _entryAssemblyName = entryAssemblyName;
        // Throws when the directory holds no DLL or only DLLs with excluded names.
        var mainDll = FindPluginMainDll(pluginRuntimeDir, entryAssemblyName) ?? throw new InvalidOperationException($"No plugin DLL found in {pluginRuntimeDir}");
        _resolver = new AssemblyDependencyResolver(mainDll);
        Resolving += OnResolving;
    }

    private static string? FindPluginMainDll(string dir, string? entryAssemblyName = null)
    {
        // Filtering is by case-sensitive name prefix across all subdirectories, so
        // "System.Text.Json.dll" and "Avalonia.Base.dll" are dropped, and so is a plugin named
        // "SystemTools.dll".
        var dlls = Directory.GetFiles(dir, "*.dll", SearchOption.AllDirectories)
            .Where(f => !Path.GetFileName(f).StartsWith("System")
                && !Path.GetFileName(f).StartsWith("Microsoft.")
                && !Path.GetFileName(f).StartsWith("Avalonia")
                && !Path.GetFileName(f).StartsWith("CommunityToolkit")
                && !Path.GetFileName(f).StartsWith("GardeTro.Plugins.Framework")  // 框架 DLL 由宿主提供
                && !Path.GetFileName(f).StartsWith("GardeTro.Comm.Client")       // 通信客户端由宿主提供
                && !Path.GetFileName(f).StartsWith("GardeTro.UI"))              // 主程序 DLL 由宿主提供
            .ToList();

        if (!string.IsNullOrEmpty(entryAssemblyName))
        {
            // Matches the name without extension, ignoring case, so "myplugin" selects
            // "MyPlugin.dll". With no match it falls through to the sorted pick.
            var entry = dlls.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), entryAssemblyName, StringComparison.OrdinalIgnoreCase));
            if (entry != null)
                return entry;
        }

        // With "Beta.dll" and "Alpha.dll" left, "Alpha.dll" wins, whichever subdirectory it sits
        // in.
        return dlls.OrderBy(f => Path.GetFileName(f)).FirstOrDefault();
    }

    private Assembly? OnResolving(AssemblyLoadContext context, AssemblyName assemblyName)
    {
        var name = assemblyName.Name ?? "";
        var simpleName = name + ".dll";

        // GardeTro 框架 DLL → 由宿主提供，不在此解析
        if (name.StartsWith("GardeTro.Plugins.Framework")
            || name.StartsWith("GardeTro.Comm.Client")
            || name.StartsWith("GardeTro.UI"))
        {
            // Declining here means no plugin-local copy of these assemblies is ever loaded by this
            // handler.
            return null;
        }

        // 1. 在插件运行时目录直接搜索
        var path = Path.Combine(_pluginRuntimeDir, simpleName);
        if (File.Exists(path))
            return LoadFromAssemblyPath(path);

        // 2. 递归搜索子目录（如 libs/）
        var matches = Directory.GetFiles(_pluginRuntimeDir, simpleName, SearchOption.AllDirectories);
        // When several subdirectories hold the same file name, the first one returned by the file
        // search is loaded.
        if (matches.Length > 0 && matches[0] is var found)
            return LoadFromAssemblyPath(found);

        // 3. 依赖解析器解析路径
        var resolved = _resolver?.ResolveAssemblyToPath(assemblyName);
        // The resolver's path is checked again because a listed file may be absent on disk.
        if (resolved != null && File.Exists(resolved))
            return LoadFromAssemblyPath(resolved);

        // 4. 专用子目录
        var libsDir = Path.Combine(_pluginRuntimeDir, "libs");
        if (Directory.Exists(libsDir))
        {
            var libPath = Path.Combine(libsDir, simpleName);
            if (File.Exists(libPath))
                return LoadFromAssemblyPath(libPath);
        }

        // 5. 回退到宿主（.NET 和框架公共依赖）
        try { return _hostContext.LoadFromAssemblyName(assemblyName); }
        catch { return null; }
    }

    /// <summary>
    /// 加载插件的主程序集（指定的入口程序集，否则第一个非系统/框架 DLL）
    /// </summary>
    public Assembly LoadPluginMainAssembly()
    {
        // Repeats the constructor's search, so DLLs added to the directory afterwards can change
        // which file is loaded.
        var mainDll = FindPluginMainDll(_pluginRuntimeDir, _entryAssemblyName)
            ?? throw new FileNotFoundException($"No plugin main DLL found in {_pluginRuntimeDir}");
        return LoadFromAssemblyPath(mainDll);
    }

    /// <summary>
    /// 插件运行时目录
    /// </summary>
    public string RuntimeDirectory => _pluginRuntimeDir;
}
