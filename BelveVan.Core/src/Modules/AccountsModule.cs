/*
 * Gathers every account this PC shows for Steam, Discord, Rockstar Social Club, Windows and
 * FiveM's Rockstar license files into the shared context.System.Accounts list, then reports on
 * that list. RunAsync calls the collectors one after another, and each appends LinkedAccount
 * objects to the same list. The Steam collector merges loginusers.vdf rows with userdata folders.
 * The Discord collector scans leveldb files, decoding .ldb tables into key/value text before regex
 * matching. After collection, one Info finding lists every account, and Steam or Discord with
 * three or more recent accounts get an extra Medium finding.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Every account on this PC that a game platform could identify the player by:
/// Steam, Discord, Rockstar. Windows user profiles and Rockstar license files
/// used by FiveM are recorded too. The identifiers are what FiveM servers see,
/// and comparing them with a ban list shows alt accounts.
/// </summary>
public sealed partial class AccountsModule : IScanModule
{
    /// <summary>SteamID64 = 76561197960265728 + the account part of a SteamID3 directory name.</summary>
    private const ulong SteamId64Base = 76561197960265728;
    /// <summary>
    /// Marks the Identifier of license entries; it is followed by the 16 lowercase hex characters
    /// of a SHA-256 over the file's lowercased relative path.
    /// </summary>
    public const string LicenseFingerprintPrefix = "rslicense:";

    /// <remarks>
    /// Leveldb files are read whole, so files larger than this are skipped.
    /// </remarks>
    private const long MaxLevelDbFileBytes = 32L * 1024 * 1024;

    /// <summary>
    /// Folder names under roaming AppData; the switch in CollectDiscord maps the last two to source
    /// labels and anything else to plain "Discord".
    /// </summary>
    private static readonly string[] DiscordClients = ["discord", "discordptb", "discordcanary"];
    /// <summary>
    /// These key names are searched as raw bytes, both in leveldb keys and in undecoded file
    /// contents, so the ASCII encoding must match how they appear on disk.
    /// </summary>
    private static readonly byte[] UserIdCacheKey = Encoding.ASCII.GetBytes("user_id_cache");
    private static readonly byte[] MultiAccountKey = Encoding.ASCII.GetBytes("MultiAccountStore");

    public string Name => "Accounts";
    public string Description => "Listing Steam, Discord and Rockstar accounts used on this PC";
    public bool RequiresElevation => false;

    /// <summary>
    /// Every collector writes into the same list, so the summary below must run after all of them;
    /// the work is synchronous, and the token is only checked while reading Discord files.
    /// </summary>
    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var accounts = context.System.Accounts;

        CollectSteam(accounts, run);
        CollectDiscord(accounts, run, ct);
        CollectSocialClub(accounts, run);
        CollectWindowsProfiles(context, accounts, run);
        CheckEntitlements(context, accounts, run);

        // An empty list produces no summary finding, rather than an "Accounts on this PC (0)"
        // entry.
        if (accounts.Count == 0) return Task.CompletedTask;

        var evidence = new Dictionary<string, string>();
        // Groups entries by platform name, most recently used first; accounts with no LastUsed
        // compare lowest and therefore come last in each platform.
        foreach (var account in accounts.OrderBy(a => a.Platform).ThenByDescending(a => a.LastUsed))
        {
            var key = $"{account.Platform} · {account.DisplayName ?? account.AccountId}";
            // Two accounts with the same platform and name would overwrite each other, so a
            // counter is appended: a third "Steam · Bob" tries "(2)", finds it taken, and becomes
            // "Steam · Bob (3)".
            for (var n = 2; evidence.ContainsKey(key); n++)
                key = $"{account.Platform} · {account.DisplayName ?? account.AccountId} ({n})";

            // Null or empty parts are dropped, so a Windows profile with no hive timestamp that is
            // not signed in shows only its SID and "Windows user profile".
            evidence[key] = string.Join("  ·  ",
                new[] {account.Identifier ?? account.AccountId,
                 account.LastUsed is { } used ? $"last used {used:yyyy-MM-dd}" : null,
                 account.SignedIn ? "signed in now" : null,
                 account.Source}
                .Where(s => !string.IsNullOrEmpty(s)));
        }
        run.Report(FindingCategory.Accounts, Severity.Info, EvidenceKind.Presence, 5,
            $"Accounts on this PC ({accounts.Count})",
            "Steam, Discord and Rockstar accounts that have been used on this PC, " +
            "with the identifiers FiveM servers see. Compare them with your ban list " +
            "to spot alt accounts.",
            metadata: evidence, subject: "accounts");

        // Three accounts per platform used recently is a pattern, but shared family
        // computers produce it legitimately, so it is a flag rather than a finding.
        foreach (var group in accounts.Where(a => a.Platform is "Steam" or "Discord").GroupBy(a => a.Platform))
        {
            // An account without a LastUsed time counts as recent, because nothing shows it is
            // old; e.g. one account after the cutoff, one undated and one before it gives a count
            // of 2, so nothing is reported.
            var recent = group.Where(a => a.LastUsed is not { } used || used >= context.CutoffUtc).ToList();
            if (recent.Count < 3) continue;
            run.Report(FindingCategory.Accounts, Severity.Medium, EvidenceKind.Presence, 20,
                $"{recent.Count} {group.Key} accounts used on this PC",
                $"Several {group.Key} accounts were used recently. Shared family PCs " +
                "explain this, but switching accounts is also how banned players return.",
                metadata: recent.ToDictionary(a => a.Identifier ?? a.AccountId, a => a.DisplayName ?? ""),
                subject: "accounts:" + group.Key);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Both Steam sources are keyed by SteamID64, so an account seen in the manifest and in
    /// userdata yields one entry.
    /// </summary>
    private static void CollectSteam(List<LinkedAccount> accounts, ModuleRun run)
    {
        // The per-user SteamPath uses forward slashes and is normalised; the machine-wide
        // InstallPath is the fallback when the user key is missing.
        var steamPath = Reg.GetString(RegistryHive.CurrentUser, "Software\\Valve\\Steam", "SteamPath")?.Replace('/', '\\')
                        ?? Reg.GetString(RegistryHive.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath");
        if (steamPath is null || !Directory.Exists(steamPath)) return;

        // ActiveUser holds the account part of the signed-in user; a missing value becomes 0,
        // which later means nobody is signed in.
        var activeUser = (uint)(Reg.GetInt(RegistryHive.CurrentUser,
            "Software\\Valve\\Steam\\ActiveProcess", "ActiveUser") ?? 0);

        var loginUsers = new Dictionary<ulong, LinkedAccount>();
        var vdf = Path.Combine(steamPath, "config", "loginusers.vdf");
        // A failed manifest read only marks the run partial, and the userdata scan still runs.
        try
        {
            if (File.Exists(vdf))
                foreach (var login in ParseLoginUsers(File.ReadAllText(vdf)))
                {
                    run.Examined();
                    // If the manifest lists the same SteamID64 twice, the later row replaces the
                    // earlier one.
                    loginUsers[login.SteamId64] = SteamAccount(login.SteamId64, login.PersonaName, login.LastLogin, "loginusers.vdf");
                }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            run.Partial("loginusers.vdf: " + ex.Message);
        }

        // userdata/<account> exists for every signed-in account and survives the row
        // being deleted, so folders the manifest missed still count as an account used here.
        var userdata = Path.Combine(steamPath, "userdata");
        if (Directory.Exists(userdata))
            foreach (var dir in Directory.EnumerateDirectories(userdata))
            {
                run.Examined();
                // Folder names that are not numbers, or are 0, are skipped; folder "22202" becomes
                // 76561197960265728 + 22202 = 76561197960287930.
                if (!uint.TryParse(Path.GetFileName(dir), out var accountId) || accountId == 0) continue;
                var steamId64 = SteamId64Base + accountId;
                var modified = new DateTimeOffset(Directory.GetLastWriteTimeUtc(dir), TimeSpan.Zero);
                // A manifest row keeps its own login time; the folder's write time only fills in
                // when the manifest had no timestamp.
                if (loginUsers.TryGetValue(steamId64, out var existing))
                    existing.LastUsed ??= modified;
                else
                    loginUsers[steamId64] = SteamAccount(steamId64, null, modified, "userdata folder");
            }

        foreach (var account in loginUsers.Values)
        {
            // AccountId is a decimal string, so the active account part is converted the same way
            // before comparing; with ActiveUser 22202, only "76561197960287930" is marked signed
            // in.
            account.SignedIn = activeUser != 0 && account.AccountId == (SteamId64Base + activeUser).ToString();
            accounts.Add(account);
        }
    }

    /// <summary>
    /// A blank persona name becomes null, so the summary falls back to the SteamID64.
    /// </summary>
    private static LinkedAccount SteamAccount(ulong steamId64, string? persona, DateTimeOffset? lastUsed,
        string source) => new()
        {
            Platform = "Steam", AccountId = steamId64.ToString(),
            Identifier = SteamIdentifier(steamId64),
            DisplayName = string.IsNullOrWhiteSpace(persona) ? null : persona,
            LastUsed = lastUsed, Source = source,
        };

    /// <summary>What FiveM shows servers: "steam:" plus the SteamID64 in hex, lowercase.</summary>
    public static string SteamIdentifier(ulong steamId64) => "steam:" + steamId64.ToString("x");

    public sealed record SteamLogin(ulong SteamId64, string? PersonaName, DateTimeOffset? LastLogin);

    /// <summary>
    /// Yields lazily, one SteamLogin per block matched by SteamUserBlock; a block's body ends at
    /// the first closing brace. A Timestamp that is missing, non-numeric or not positive gives a
    /// null LastLogin.
    /// </summary>
    public static IEnumerable<SteamLogin> ParseLoginUsers(string vdf)
    {
        foreach (Match block in SteamUserBlock().Matches(vdf))
        {
            // The regex already limits this to 17 digits starting with 7656, which fits in a
            // ulong; a failed parse skips the block.
            if (!ulong.TryParse(block.Groups[1].Value, out var steamId64)) continue;
            var body = block.Groups[2].Value;
            var persona = VdfValue(body, "PersonaName");
            DateTimeOffset? lastLogin = long.TryParse(VdfValue(body, "Timestamp"), out var seconds) && seconds > 0
                ? DateTimeOffset.FromUnixTimeSeconds(seconds)
                : null;
            yield return new SteamLogin(steamId64, persona, lastLogin);
        }
    }

    /// <summary>
    /// Returns the first quoted value after the quoted key, matched case-insensitively. The value
    /// stops at the first double quote, and null means the key is absent. The key goes into the
    /// pattern as-is, which works because callers pass plain letters.
    /// </summary>
    private static string? VdfValue(string body, string key)
    {
        var match = Regex.Match(body, "\"" + key + "\"\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>One block per account: quoted SteamID64 followed by its braces.</summary>
    [GeneratedRegex("\"(7656\\d{13})\"\\s*\\{([^}]*)\\}")]
    private static partial Regex SteamUserBlock();

    /// <summary>
    /// Accepts names made of eight hex characters, an underscore and 9 to 11 digits, in any letter
    /// case.
    /// </summary>
    [GeneratedRegex(@"^[0-9a-f]{8}_\d{9,11}$", RegexOptions.IgnoreCase)]
    private static partial Regex LicenseFileName();

    /// <summary>
    /// Ids are shared across the three clients: the first client where an id appears gives its
    /// Source, and later sightings only raise LastUsed and fill a missing name.
    /// </summary>
    private static void CollectDiscord(List<LinkedAccount> accounts, ModuleRun run, CancellationToken ct)
    {
        // Canary and PTB keep their own storage, so they count too.
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var found = new Dictionary<string, LinkedAccount>();

        foreach (var variant in DiscordClients)
        {
            var storage = Path.Combine(roaming, variant, "Local Storage", "leveldb");
            if (!Directory.Exists(storage)) continue;

            // The newest values are often still in the write-ahead log.
            foreach (var file in Directory.EnumerateFiles(storage).Where(f => f.EndsWith(".ldb") || f.EndsWith(".log")))
            {
                // Cancellation is checked once per file, before the file is read.
                ct.ThrowIfCancellationRequested();
                run.Examined();
                byte[] data;
                try
                {
                    var info = new FileInfo(file);
                    // Oversized files are skipped before reading. If a file shrinks after its
                    // length is taken, ReadExactly throws EndOfStreamException, an IOException,
                    // and the file is skipped.
                    if (info.Length > MaxLevelDbFileBytes) continue;
                    // Sharing ReadWrite and Delete lets the open succeed while Discord itself has
                    // the file open for writing.
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    data = new byte[info.Length];
                    stream.ReadExactly(data);
                }
                catch (IOException) { continue; } // Discord holds files it is writing
                catch (UnauthorizedAccessException) { continue; }

                // The file's write time becomes the last-used time of every id found in it.
                var modified = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
                // Tables are decoded into key-plus-value text first; write-ahead log files are
                // searched as raw bytes.
                if (file.EndsWith(".ldb")) data = AccountEntries(data);
                foreach (var user in DiscordUsersFromLevelDb(data))
                {
                    if (found.TryGetValue(user.Id, out var existing))
                    {
                        // Keeps the newest write time across every file and client where the id
                        // appears.
                        if (modified > existing.LastUsed) existing.LastUsed = modified;
                        existing.DisplayName ??= user.Username;
                        continue;
                    }
                    found[user.Id] = new LinkedAccount
                    {
                        Platform = "Discord", AccountId = user.Id,
                        Identifier = "discord:" + user.Id, DisplayName = user.Username,
                        LastUsed = modified,
                        Source = variant switch
                        {
                            "discordptb" => "Discord PTB",
                            "discordcanary" => "Discord Canary",
                            _ => "Discord",
                        },
                    };
                    // The same object sits in found and in accounts, so later updates through
                    // existing also change the entry in the shared list.
                    accounts.Add(found[user.Id]);
                }
            }
        }
    }

    public sealed record DiscordUser(string Id, string? Username);

    /// <summary>
    /// Finds Discord user ids, and usernames where they are stored, in the text that
    /// follows Discord's user_id_cache and MultiAccountStore keys.
    /// </summary>
    public static IEnumerable<DiscordUser> DiscordUsersFromLevelDb(byte[] data)
    {
        // Keyed by id, so an id found in both caches or in several windows is returned once.
        var users = new Dictionary<string, DiscordUser>();

        // Each user_id_cache occurrence is followed by up to 400 characters; its value must start
        // within 24 characters that are neither quotes nor brackets.
        foreach (var entry in WindowsAfter(data, UserIdCacheKey, 400))
        {
            var match = UserIdCacheValue().Match(entry);
            if (!match.Success) continue;
            // Every 17–20 digit run in the matched value is taken, so an array of two quoted ids
            // yields two users.
            foreach (Match id in Regex.Matches(match.Value, @"\d{17,20}"))
                Remember(id.Value, null, users);
        }

        // The multi-account store holds a JSON object with a users array, so a much wider window
        // is read than for the id cache.
        foreach (var entry in WindowsAfter(data, MultiAccountKey, 16384))
        {
            var match = MultiAccountUsers().Match(entry);
            if (!match.Success) continue;
            // Each user object gives an id and up to 600 following characters without braces, and
            // the username is searched only in those characters.
            foreach (Match user in MultiAccountUser().Matches(match.Groups[1].Value))
            {
                var name = DiscordUsername().Match(user.Groups[2].Value);
                Remember(user.Groups[1].Value, name.Success ? name.Groups[1].Value : null, users);
            }
        }

        return users.Values;
    }

    /// <summary>
    /// Picks the entries whose key names one of the two account caches out of a leveldb
    /// table, writing each key next to its value so the decoder can find them. Values
    /// stored as UTF-16 are turned into single-byte text first. A table that cannot be
    /// read this way is returned unchanged.
    /// </summary>
    private static byte[] AccountEntries(byte[] table)
    {
        // The listed exception types from the table reader fall back to returning the raw bytes,
        // which are then searched as if they were a log file.
        try
        {
            using var buffer = new MemoryStream();
            foreach (var (key, value) in LevelDbTable.Entries(table))
            {
                // Only entries whose key contains one of the two cache names are kept; all other
                // table content is dropped.
                if (key.AsSpan().IndexOf(UserIdCacheKey) < 0 && key.AsSpan().IndexOf(MultiAccountKey) < 0)
                    continue;
                buffer.Write(key);
                // A value starting with byte 0 is read as UTF-16 after that byte, over the
                // remaining length rounded down to even (8 bytes → 7 → 6, three characters), then
                // written one byte per character so the ASCII regexes can match.
                buffer.Write(value is [0, ..] ? Encoding.Latin1.GetBytes(Encoding.Unicode.GetString(value, 1, value.Length - 1 & ~1)) : value);
                // The zero byte ends each key/value pair before the next one begins.
                buffer.WriteByte(0);
            }
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            return table;
        }
    }

    /// <summary>
    /// Yields, for each occurrence of key, up to length bytes after it as ASCII text; a 13-byte key
    /// at offset 80 in 100 bytes gives a 7-byte window.
    /// </summary>
    private static IEnumerable<string> WindowsAfter(byte[] data, byte[] key, int length)
    {
        for (var at = 0;;)
        {
            var found = data.AsSpan(at).IndexOf(key);
            if (found < 0) yield break;
            var start = at + found + key.Length;
            yield return Encoding.ASCII.GetString(data, start, Math.Min(length, data.Length - start));
            // The search resumes right after the key, not after the window, so windows can
            // overlap.
            at = start;
        }
    }

    /// <summary>Either a single id or an array of ids.</summary>
    [GeneratedRegex("^[^\"\\[]{0,24}(\"\\d{17,20}\"|\\[\\s*\"\\d{17,20}\"(\\s*,\\s*\"\\d{17,20}\")*\\s*\\])")]
    private static partial Regex UserIdCacheValue();

    /// <summary>
    /// The capture is lazy, so the users list ends at its first closing bracket.
    /// </summary>
    [GeneratedRegex(@"^[^{]{0,24}\{""_state"":\{""users"":\[(.*?)\]", RegexOptions.Singleline)]
    private static partial Regex MultiAccountUsers();

    [GeneratedRegex(@"\{""id"":""(\d{17,20})""([^{}]{0,600})")]
    private static partial Regex MultiAccountUser();

    /// <summary>
    /// Usernames of 1 to 40 characters with no quote or backslash are accepted.
    /// </summary>
    [GeneratedRegex(@"""username"":""([^""\\]{1,40})""")]
    private static partial Regex DiscordUsername();

    /// <summary>
    /// One entry per Social Club profile folder.
    /// </summary>
    private static void CollectSocialClub(List<LinkedAccount> accounts, ModuleRun run)
    {
        // Each profile folder gives an entry whose AccountId is the folder name, with no
        // identifier or display name, so the summary shows that name.
        var profiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "Rockstar Games", "Social Club", "Profiles");
        if (!Directory.Exists(profiles)) return;

        foreach (var dir in Directory.EnumerateDirectories(profiles))
        {
            run.Examined();
            accounts.Add(new LinkedAccount
            {
                Platform = "Rockstar", AccountId = Path.GetFileName(dir),
                LastUsed = new DateTimeOffset(Directory.GetLastWriteTimeUtc(dir), TimeSpan.Zero),
                Source = "Social Club profile folder",
            });
        }
    }

    private static void CheckEntitlements(ScanContext context, List<LinkedAccount> accounts, ModuleRun run)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DigitalEntitlements");
        if (!Directory.Exists(dir)) return;

        // Searches subfolders too and skips ones that cannot be opened; only names matching
        // LicenseFileName count.
        var files = Directory.EnumerateFiles(dir, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
            .Select(f => new FileInfo(f)).Where(f => LicenseFileName().IsMatch(f.Name)).ToList();
        run.Examined(files.Count);
        if (files.Count == 0) return;

        // The oldest creation time is used both as the timeline event and as the reset check's
        // starting point.
        var first = new DateTimeOffset(files.Min(f => f.CreationTimeUtc), TimeSpan.Zero);
        var evidence = new Dictionary<string, string>
        {
            ["files"] = files.Count.ToString(),
            ["oldestCreated"] = first.ToString("u"),
            ["lastWritten"] = new DateTimeOffset(files.Max(f => f.LastWriteTimeUtc), TimeSpan.Zero).ToString("u"),
        };

        context.AddTimeline("FiveM license files first created", first);
        // The relative path is hashed, so the report identifies each license file
        // without holding its name.
        foreach (var file in files.OrderByDescending(f => f.LastWriteTimeUtc).Take(10))
        {
            // Only the ten most recently written files become accounts. Lowercasing makes paths
            // that differ only in letter case give the same 16-character fingerprint.
            var relative = Path.GetRelativePath(dir, file.FullName).ToLowerInvariant();
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(relative))).Substring(0, 16).ToLowerInvariant();
            accounts.Add(new LinkedAccount
            {
                Platform = "Rockstar license", AccountId = fingerprint,
                Identifier = LicenseFingerprintPrefix + fingerprint,
                LastUsed = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero),
                Source = "FiveM DigitalEntitlements",
            });
        }

        // A single license file is the normal case, so the finding only appears for two or more.
        if (files.Count > 1)
            run.Report(FindingCategory.Accounts, Severity.Info, EvidenceKind.Presence, 10,
                $"{files.Count} Rockstar license files used by FiveM",
                "Each file is a Rockstar license FiveM has signed in with on this PC. " +
                "More than one means more than one Rockstar account (FiveM license " +
                "identifier) was used.",
                dir, metadata: evidence, subject: "accounts:entitlements");

        // License files created recently, long after the FiveM folder, were most
        // likely deleted and made again.
        var gameDir = context.Game.FiveMPath;
        if (gameDir is not null && Directory.Exists(gameDir))
        {
            var installed = new DateTimeOffset(Directory.GetCreationTimeUtc(gameDir), TimeSpan.Zero);
            // Both conditions must hold: e.g. FiveM created 100 days ago and the first license 3
            // days ago (3 < 7, 97 > 30) is reported, but FiveM created 20 days ago is not.
            if (DateTimeOffset.UtcNow - first < TimeSpan.FromDays(7) && first - installed > TimeSpan.FromDays(30))
                run.Report(FindingCategory.Accounts, Severity.Medium, EvidenceKind.Modification, 30,
                    "FiveM license files were reset recently",
                    $"FiveM was installed {installed:yyyy-MM-dd}, but its license files were only " +
                    $"created {first:yyyy-MM-dd}. Deleting them gives FiveM a new license identifier, " +
                    "a common ban-evasion step; reinstalling Windows or FiveM also does this.",
                    dir, first, evidence, subject: "accounts:entitlements");
        }
    }

    /// <summary>
    /// Reads the machine-wide profile list, so every local user profile is listed, not only the
    /// current one.
    /// </summary>
    private static void CollectWindowsProfiles(ScanContext context, List<LinkedAccount> accounts, ModuleRun run)
    {
        using var profiles = Reg.Open(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        if (profiles is null) return;

        // Only SIDs with the S-1-5-21- prefix are taken, which leaves out built-in service
        // profiles.
        foreach (var sid in profiles.GetSubKeyNames().Where(s => s.StartsWith("S-1-5-21-")))
        {
            run.Examined();
            using var key = profiles.OpenSubKey(sid);
            // Subkeys that cannot be opened, or that have no string ProfileImagePath, are skipped.
            if (key?.GetValue("ProfileImagePath") is not string path) continue;
            // ProfileImagePath may contain environment variables, so it is expanded before the
            // hive path is built.
            var hive = Path.Combine(Environment.ExpandEnvironmentVariables(path), "NTUSER.DAT");
            accounts.Add(new LinkedAccount
            {
                Platform = "Windows", AccountId = sid, DisplayName = path.TrimEnd('\\'),
                // NTUSER.DAT is written on every logon, so when the user is not loaded right
                // now its timestamp is when this account was last used to log on to Windows.
                LastUsed = File.Exists(hive) ? new DateTimeOffset(File.GetLastWriteTimeUtc(hive), TimeSpan.Zero) : null,
                SignedIn = string.Equals(sid, context.System.UserSid, StringComparison.OrdinalIgnoreCase),
                Source = "Windows user profile",
            });
        }
    }

    /// <summary>
    /// A stored username is never replaced, but a nameless entry is; an id first seen in
    /// user_id_cache becomes "alice" when the store names it, and a later "bob" is ignored.
    /// </summary>
    private static void Remember(string id, string? name, Dictionary<string, DiscordUser> users)
    {
        if (!users.TryGetValue(id, out var existing) || existing.Username is null)
            users[id] = new DiscordUser(id, name ?? existing?.Username);
    }
}
