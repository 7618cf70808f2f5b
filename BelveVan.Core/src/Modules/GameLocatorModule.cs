/*
 * Fills context.Game with the locations of the FiveM client and GTA V, whether each is running,
 * and the GTA platform and executable version; it emits only notes, never findings. RunAsync first
 * walks running processes, flagging game or client names and collecting their image paths. The
 * client is then looked up in per-user folders, then through the protocol handler's open command,
 * and last by walking up from those image paths. GTA V comes from the client's config file, or
 * else from registry values. All names, folders and keys come from GameProfile.FiveM.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Locates the FiveM client and GTA V installations: well-known folders first, then running processes,
/// then registry/config hints. Populates <see cref="GameInstallInfo"/>; reports nothing on its own.
/// </summary>
public sealed class GameLocatorModule : IScanModule
{
    public string Name => "GameLocator";
    public string Description => "Locating GTA V and FiveM installations";
    public bool RequiresElevation => false;

    private static GameProfile Profile => GameProfile.FiveM;

    /// <summary>Is this process image the FiveM client.</summary>
    public static bool IsFiveMProcessName(string name) => Profile.IsClientProcess(name);

    /// <summary>Is this process image a GTA V executable.</summary>
    public static bool IsGameProcessName(string name) => Profile.IsGameProcess(name);

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var info = context.Game;

        var images = new List<string>();
        // Each Process is disposed through using. The game-name test runs first, so a name
        // matching both counts as the game, and only matching processes have their image path
        // queried.
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                if (IsGameProcessName(p.ProcessName))
                    info.GtaRunning = true;
                else if (IsFiveMProcessName(p.ProcessName))
                    info.FiveMRunning = true;
                else continue;

                // A null image path is skipped; only the path element of the result is used.
                var (pathFromProcess, _) = ProcessModule.QueryProcess(p.Id);
                if (pathFromProcess is not null) images.Add(pathFromProcess);
            }
        }

        // Process image paths are consulted only when the folder and protocol lookups return null.
        info.FiveMPath = FindClient() ?? FindClientFromProcesses(images);
        run.Examined();

        // The client's own config file points at the GTA V folder
        info.GtaPath = FindGameFromClientConfig(info.FiveMPath) ?? FindGameFromRegistry();
        run.Examined();

        if (info.GtaPath is not null)
        {
            // Platform marker: Steam GTA V ships steam_api64.dll, Epic ships EOSSDK-Win64-Shipping.dll in the root
            info.GtaPlatform = File.Exists(Path.Combine(info.GtaPath, "steam_api64.dll")) ? "Steam"
                : File.Exists(Path.Combine(info.GtaPath, "EOSSDK-Win64-Shipping.dll")) ? "Epic Games"
                : "Rockstar Games Launcher";
            var exe = Path.Combine(info.GtaPath, Profile.GameExecutable);
            // GtaExeVersion stays unset when the executable is missing, and is null when
            // PeInspector finds no version information.
            if (File.Exists(exe))
                info.GtaExeVersion = PeInspector.VersionInfo(exe)?.FileVersion;
        }

        if (info.FiveMPath is null) run.Note("FiveM installation not found.");
        if (info.GtaPath is null) run.Note("GTA V installation not found.");

        return Task.CompletedTask;
    }

    /// <summary>
    /// A folder counts as a client install only if it contains the profile's client data subfolder.
    /// </summary>
    private static bool IsClientFolder(string? dir) => dir is not null && Directory.Exists(Path.Combine(dir, Profile.ClientDataFolder));

    private static string? FindClient()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // 1. Standard per-user install folders
        foreach (var folder in Profile.ClientFolders)
        {
            var path = Path.Combine(local, folder);
            if (IsClientFolder(path)) return path;
        }

        // 2. Protocol handler: the open command starts with the client executable
        var protoScheme = Profile.ClientProtocol;
        if (protoScheme is not null)
        {
            // An empty value name reads the key's default value. Example: `"D:\App\client.exe"
            // "%1"` split on quotes without empty entries gives `D:\App\client.exe` first, so the
            // candidate folder is D:\App.
            var openCommand = Reg.GetString(RegistryHive.CurrentUser, $@"Software\Classes\{protoScheme}\shell\open\command", "");
            if (openCommand is not null)
            {
                var exe = openCommand.Trim().Split('"', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                var dir = exe is null ? null : Path.GetDirectoryName(exe);
                if (IsClientFolder(dir)) return dir;
            }
        }

        return null;
    }

    private static string? FindClientFromProcesses(IEnumerable<string> images)
    {
        foreach (var img in images)
        {
            // Walk up from the process image to the first folder that looks like a client install
            for (var dir = Path.GetDirectoryName(img); dir is not null; dir = Path.GetDirectoryName(dir))
                if (IsClientFolder(dir)) return dir;
        }
        return null;
    }

    private static string? FindGameFromClientConfig(string? clientPath)
    {
        // Returns null when the client path is unknown or the profile defines no config file or
        // key.
        if (clientPath is null || Profile.ClientConfigFile is not { } cfg || Profile.ClientConfigGameKey is not { } key) return null;
        var ini = Path.Combine(clientPath, Profile.ClientDataFolder, cfg);
        if (!File.Exists(ini)) return null;
        try
        {
            foreach (var line in File.ReadLines(ini))
            {
                // The key must start the line and be followed directly by "=", compared without
                // case. A value that is not an existing directory is skipped, and the search
                // continues. Read errors give null.
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    var v = line[(key.Length + 1)..].Trim();
                    if (Directory.Exists(v)) return v;
                }
            }
        }
        catch { }
        return null;
    }

    private static string? FindGameFromRegistry()
    {
        foreach (var locator in Profile.GameInstallValues)
        {
            var v = Reg.GetString(locator.Hive, locator.Key, locator.Value);
            if (string.IsNullOrWhiteSpace(v)) continue;
            // Trailing backslashes are trimmed. The candidate is accepted if the game executable
            // sits in it directly or in any of the profile's game subfolders, tried in order.
            var candidate = v.Trim().TrimEnd('\\');
            if (File.Exists(Path.Combine(candidate, Profile.GameExecutable))) return candidate;
            foreach (var sub in Profile.GameSubFolders)
                if (File.Exists(Path.Combine(candidate, sub, Profile.GameExecutable))) return Path.Combine(candidate, sub);
        }
        return null;
    }
}
