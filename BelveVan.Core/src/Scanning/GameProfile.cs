using Microsoft.Win32;

namespace BelveVan.Core.Scanning;

/// <summary>Where a game's install folder can be found in the registry.</summary>
public sealed record RegistryLocator(RegistryHive Hive, string Key, string Value);

/// <summary>
/// Everything BelveVan needs to recognise and scan one game client: how it is launched,
/// which processes belong to it, and where its install, mod and log folders are.
/// Adding a game means filling in another of these.
/// </summary>
public sealed class GameProfile
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>Processes of the game itself, with *wildcards*, e.g. "GTA5", "FiveM_*GTAProcess".</summary>
    public required IReadOnlyList<string> GameProcesses { get; init; }

    /// <summary>Processes of the launcher/client, with *wildcards*, e.g. "FiveM*".</summary>
    public required IReadOnlyList<string> ClientProcesses { get; init; }

    /// <summary>File name the game is launched as, e.g. "GTA5.exe".</summary>
    public required string GameExecutable { get; init; }

    /// <summary>File name the client is launched as, e.g. "FiveM".</summary>
    public required string ClientExecutable { get; init; }

    /// <summary>Folder name of the client's own data folder, e.g. "FiveM.app".</summary>
    public required string ClientDataFolder { get; init; }

    public IReadOnlyList<RegistryLocator> GameInstallValues { get; init; } = Array.Empty<RegistryLocator>();
    public IReadOnlyList<string> GameSubFolders { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ClientFolders { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ClientModFolders { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ClientLogFolders { get; init; } = Array.Empty<string>();

    /// <summary>URL scheme that launches the client, e.g. "fivem" for fivem:// links.</summary>
    public string? ClientProtocol { get; init; }

    /// <summary>Client config file holding the game path, e.g. FiveM's CitizenFX.ini.</summary>
    public string? ClientConfigFile { get; init; }

    /// <summary>Key in <see cref="ClientConfigFile"/> naming the game path, e.g. "IVPath".</summary>
    public string? ClientConfigGameKey { get; init; }

    public bool IsGameProcess(string name) => GameProcesses.Any(p => Wildcard(p, name));
    public bool IsClientProcess(string name) => ClientProcesses.Any(p => Wildcard(p, name));
    public bool IsLaunchExecutable(string path)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(path.TrimEnd('\\'));
        return name.Equals(ClientExecutable, StringComparison.OrdinalIgnoreCase) || IsGameProcess(name);
    }

    /// <summary>Whether <paramref name="imagePath"/> is inside one of the detected game's folders.</summary>
    public static bool IsInstallPath(BelveVan.Shared.GameInstallInfo game, string? imagePath)
        => imagePath is not null && ((game.FiveMPath is not null && Forensics.PathUtil.IsUnder(imagePath, game.FiveMPath))
            || (game.GtaPath is not null && Forensics.PathUtil.IsUnder(imagePath, game.GtaPath)));

    internal static bool Wildcard(string pattern, string text)
    {
        var star = pattern.IndexOf('*');
        if (star < 0) return text.Equals(pattern, StringComparison.OrdinalIgnoreCase);
        var prefix = pattern[..star];
        var suffix = pattern[(star + 1)..];
        return text.Length >= prefix.Length + suffix.Length
            && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && text.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>FiveM on Windows: FiveM.exe (client) launching GTA5.exe (game).</summary>
    public static GameProfile FiveM { get; } = new()
    {
        Id = "FiveM",
        DisplayName = "FiveM / GTA V",
        GameProcesses = new[] { "GTA5", "FiveM_*GTAProcess" },
        ClientProcesses = new[] { "FiveM*" },
        ClientExecutable = "FiveM",
        GameExecutable = "GTA5.exe",

        GameInstallValues = new[]
        {
            new RegistryLocator(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", "InstallFolder"),
            new RegistryLocator(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", "InstallFolderSteam"),
            new RegistryLocator(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", "InstallFolderEpic"),
            new RegistryLocator(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 271590", "InstallLocation"),
            new RegistryLocator(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 271590", "InstallLocation")
        },
        GameSubFolders = new[] { "GTAV" },

        ClientDataFolder = "FiveM.app",
        ClientFolders = new[] { "FiveM" },
        ClientProtocol = "fivem",
        ClientConfigFile = "CitizenFX.ini",
        ClientConfigGameKey = "IVPath",
        ClientModFolders = new[] { "mods", "plugins" },
        ClientLogFolders = new[] { "logs" }
    };
}
