namespace BelveVan.Core.Scanning;

/// <summary>
/// Plain-language list of what a "Full scan" can collect once the user has opted in.
/// </summary>
public static class ScanConsent
{
    /// <summary>Bullet points describing what the scan collects.</summary>
    public static readonly IReadOnlyList<string> Default = new[]
    {
        "Execution history kept by Windows (Prefetch, BAM, UserAssist, Shimcache, PCA, MuiCache, Amcache, SRUM resource usage, jump lists).",
        "Running processes, modules loaded in GTA V / FiveM, and loaded kernel drivers.",
        "File names, sizes, timestamps, signatures and SHA-256 hashes of programs, scripts and archives on all drives (in depth for Downloads, Desktop, Documents, AppData, Temp and the game folders).",
        "Whether programs named like well-known apps (Spotify, Discord, Windows files) are the real, signed ones.",
        "NTFS change journal, Recycle Bin metadata, existing restore points (read only), selected event logs and security settings. SRUM is read from a copy in the temp folder that is deleted afterwards; no restore point is created.",
        "FiveM's own client logs (accounts used, graphics mods loaded, reasons servers gave for kicks or bans) and mouse or keyboard macro scripts (Logitech, Razer, AutoHotkey).",
        "Hardware identifiers (board, BIOS, disk, network, monitor) — hashed on this PC so raw serial numbers are never uploaded — and names of connected USB devices.",
        "IDs and display names of Steam, Discord and Rockstar accounts used on this PC (the same IDs FiveM servers see), and how many other Windows user profiles exist — never passwords, login names or tokens.",
        "Browser history and download lists, PowerShell command history, USB drive history, and the memory of explorer, Windows' activity services and unsigned programs from user folders — all compared on this PC with known cheat websites, file names, strings and rules; only matches are uploaded. The memory of the GTA V / FiveM game is never read.",
        "Folders opened in Windows Explorer (including deleted folders and USB drives), the Explorer search box and address bar history, Win+R commands, taskbar launch counts and the list of websites the PC looked up recently (DNS cache) — all compared on this PC with known cheat names and websites; only matches are uploaded.",
        "Whether Secure Boot, Memory Integrity, Kernel DMA Protection and Microsoft's vulnerable driver blocklist are on (read only), and connected or past hardware such as expansion cards, mice, keyboards, microcontroller boards and capture devices (names and vendor/product numbers, never serial numbers).",
        "Only findings and metadata are uploaded — never the contents of your personal files, passwords, cookies or saved logins.",
        "For online checks, the fingerprints (SHA-256) of the programs it checked, and the fingerprints (SHA-1) and times of programs Windows recorded as run, are uploaded too, without names or paths, so the server can compare them with cheat files it keeps private. Only fingerprints that match a cheat file are kept.",
    };
}
