/*
 * Runs each scan module, or the full ScanEngine, against artifacts written into a per-test folder
 * and checks the executions, findings, accounts and notes it records. Place writes the fixture
 * files, ArtifactBuilders produces binary formats such as prefetch, LevelDB tables and recycle bin
 * records, and RunModule from TestHome runs a module with indicator JSON and returns its context
 * and run result. TestHome redirects environment variables and one test also changes the current
 * directory, so the class joins the Environment collection. Dispose restores the directory before
 * the folder is deleted.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Modules;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Xunit;
using static BelveVan.Tests.TestHome;

namespace BelveVan.Tests;

/// <summary>
/// Modules run as a scan runs them, on files placed where they look. Each test gets its own
/// folder, and HOME, XDG_CONFIG_HOME, XDG_DATA_HOME and TMPDIR point into it.
/// </summary>
[Collection("Environment")]
public sealed class ModuleTests : IDisposable
{
    /// <summary>
    /// One folder per test instance; it is disposed in Dispose after the working directory is put
    /// back.
    /// </summary>
    readonly TestHome _home = new();
    /// <summary>
    /// Captured at construction because the prefetch test switches the working directory to the
    /// test folder.
    /// </summary>
    readonly string _cwd = Environment.CurrentDirectory;

    public void Dispose()
    {
        // Restored first, so the process is not left inside the folder that the next line deletes.
        Environment.CurrentDirectory = _cwd;
        _home.Dispose();
    }

    /// <summary>Writes a file below the test folder, making its folders, and returns its full path.</summary>
    string Place(string relative, byte[] content)
    {
        var path = Path.Combine(_home.Root, relative);
        // GetDirectoryName is non-null here because the path always lies below Root;
        // CreateDirectory does nothing if the folders already exist.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Lower case hex digest, the form the indicator JSON in these tests lists under sha256.
    /// </summary>
    static string Sha256(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    [Fact]
    public async Task Prefetch_ListedExecutable_IsRecordedAndMatched()
    {
        var first = new DateTimeOffset(2025, 3, 1, 10, 0, 0, TimeSpan.Zero);
        var last = first.AddDays(2);
        // The two executables use different volume path forms, and the expected executions keep
        // each exactly as written in the prefetch data.
        const string cheat = @"\VOLUME{01d9a2b3c4d5e6f7-1a2b3c4d}\USERS\BOB\DOWNLOADS\CHEAT.EXE";
        const string loader = @"\DEVICE\HARDDISKVOLUME3\TOOLS\LOADER.EXE";
        string[] referenced = [@"\VOLUME{01d9a2b3c4d5e6f7-1a2b3c4d}\WINDOWS\SYSTEM32\NTDLL.DLL", cheat];
        // CHEAT.EXE has two run times and a run count of 7, so it should give two execution
        // records; LOADER.EXE uses the builder's second variant and one run time.
        var pf = Place("Prefetch/CHEAT.EXE-1A2B3C4D.pf", ArtifactBuilders.Prefetch30("CHEAT.EXE", 7, [first, last], referenced));
        Place("Prefetch/LOADER.EXE-5E6F7A8B.pf", ArtifactBuilders.Prefetch30("LOADER.EXE", 2, [first], [loader], variant2: true));
        // Bytes that are not prefetch data count toward the parse-failure note checked at the end
        // instead of failing the module.
        Place("Prefetch/BROKEN.EXE-00000000.pf", "not a prefetch file"u8.ToArray());
        // PrefetchModule reads %WINDIR%\Prefetch; where there is no Windows folder (Linux) that is
        // the relative "Prefetch".
        Environment.CurrentDirectory = _home.Root;

        // The indicator lists lower case names while the prefetch paths are upper case, so
        // matching must ignore case.
        var (context, run) = await RunModule(new PrefetchModule(),
            """ "indicators": [{"id": "c", "name": "Cheat", "fileNames": ["cheat.exe", "loader.exe"]}] """);

        Assert.Equal(referenced, PrefetchParser.Parse(pf).ReferencedFiles);
        // Each listed run time gives its own record with the same run count; ordering by path,
        // then by newest time, makes the check independent of the module's output order.
        Assert.Equal([new(loader, first, "Prefetch", 2), new(cheat, last, "Prefetch", 7), new ExecutionRecord(cheat, first, "Prefetch", 7)],
            context.Executions.OrderBy(e => e.Path).ThenByDescending(e => e.Time));
        // Only one finding exists for CHEAT.EXE even though it ran twice; it carries the later run
        // time and the run count as a string.
        var finding = context.Findings.Single(f => f.ArtifactPath == cheat);
        Assert.Equal((EvidenceKind.Execution, last, "c", "7"), (finding.Kind, finding.Timestamp, finding.IndicatorId, finding.Metadata["runCount"]));
        Assert.Equal("c", context.Findings.Single(f => f.ArtifactPath == loader).IndicatorId);
        // Of the three .pf files one fails to parse, hence "1 of 3".
        Assert.Equal(["1 of 3 prefetch files could not be parsed."], run.Notes);
    }

    [Fact]
    public async Task Accounts_DiscordIds_FromRawAndSnappyLevelDbBlocks_AndOnceWhenAFiveMLogNamesOne()
    {
        // Builds a key from the discord.com origin prefix and the ASCII entry name, then a 1 byte,
        // the given sequence byte and six zero bytes.
        static byte[] Key(string name, byte sequence) =>
            [.. "_https://discord.com\0\u0001"u8, .. Encoding.ASCII.GetBytes(name), 1, sequence, 0, 0, 0, 0, 0, 0];
        // Chromium's Local Storage values: a 0 marker then UTF-16, or a 1 marker then Latin-1.
        byte[] users = [0, .. Encoding.Unicode.GetBytes("""{"_state":{"users":[{"id":"234567890123456789","username":"alice"}]},"_version":2}""")];
        // The two entry lists go to separate arguments of the builder; the user_id_cache entry is
        // in the second list, and the next assertion shows its id cannot be read from the raw
        // bytes.
        var table = ArtifactBuilders.LevelDbTable(
            [(Key("MultiAccountStore", 3), users), (Key("locale", 2), "\u0001en-US"u8.ToArray())],
            [(Key("user_id_cache", 4), "\u0001[\"100000000000000001\"]"u8.ToArray())]);
        // Neither id is readable in the raw file bytes, so only a parsed table yields them.
        Assert.DoesNotContain("100000000000000001", Encoding.Latin1.GetString(table));
        Place("XDG_CONFIG_HOME/discord/Local Storage/leveldb/000005.ldb", table);
        // FiveM's log names one of them too; CitizenFxLogs runs after Accounts and updates that account.
        Place($"XDG_DATA_HOME/FiveM/FiveM.app/logs/CitizenFX_log_{DateTime.Now:yyyy-MM-dd'T'HHmmss}.log",
            "[ 10] [b3258_GTAProcess] MainThrd/ Connecting with discord:100000000000000001\n"u8.ToArray());

        // Where keeps the order of DefaultModules, and only these three modules run, so no other
        // module adds accounts or findings.
        var report = await new ScanEngine(ScanEngine.DefaultModules().Where(m => m is GameLocatorModule or AccountsModule or CitizenFxLogModule).ToList())
            .RunAsync(new ScanOptions());

        Assert.Equal(ModuleStatus.Completed, report.Modules.Single(m => m.Module == "Accounts").Status);
        // The id found both in LevelDB and in the log appears only once and has no display name;
        // the MultiAccountStore id keeps the username alice, and each identifier is "discord:"
        // plus the id.
        Assert.Equal([("100000000000000001", null, "discord:100000000000000001"), ("234567890123456789", "alice", "discord:234567890123456789")],
            report.System.Accounts.Where(a => a.Platform == "Discord").OrderBy(a => a.AccountId).Select(a => (a.AccountId, a.DisplayName, a.Identifier)));
        // The summary finding's title counts the two accounts that were recorded.
        Assert.Contains(report.Findings, f => f.Title == "Accounts on this PC (2)");
    }

    [Fact]
    public async Task GameLocator_FindsFiveMAndGtaFromCitizenFxIni()
    {
        // Only steam_api64.dll is placed in the GTA folder, and the expected platform is Steam, so
        // that file is what marks the install.
        var gta = Path.GetDirectoryName(Place("Games/GTAV/steam_api64.dll", []))!;
        // The ini uses CRLF line endings and an IVPath key under [Game] that points to the GTA
        // folder.
        Place("XDG_DATA_HOME/FiveM/FiveM.app/CitizenFX.ini", Encoding.ASCII.GetBytes($"[Game]\r\nIVPath={gta}\r\n"));

        var (context, _) = await RunModule(new GameLocatorModule());

        // FiveMPath is expected to be the folder above FiveM.app, not the app folder itself.
        Assert.Equal((Path.Combine(_home.Root, "XDG_DATA_HOME", "FiveM"), gta, "Steam"),
            (context.Game.FiveMPath, context.Game.GtaPath, context.Game.GtaPlatform));
    }

    [Fact]
    public async Task GameIntegrity_GameFileRuleHits_InGtaAndFiveMPlugins()
    {
        var gta = Path.GetDirectoryName(Place("GTAV/GTA5.exe", "MZ"u8.ToArray()))!;
        Place("GTAV/dinput8.asi", "loader"u8.ToArray());
        Place("FiveM/FiveM.app/plugins/overlay.dll", "plugin"u8.ToArray());

        // setup fills both game paths directly, so GameLocatorModule does not need to run first.
        // Both rules start at Medium and 40: the asi file reaches Medium 50, and the plugin in
        // FiveMPlugins reaches High 50.
        var (context, _) = await RunModule(new GameIntegrityModule(), """
            "gameFileRules": [{"id": "asi", "pattern": "*.asi", "severity": "Medium", "confidence": 40, "reason": "ASI loader"},
                              {"id": "plugin", "pattern": "*.dll", "location": "FiveMPlugins", "severity": "Medium", "confidence": 40}]
            """, setup: c => (c.Game.GtaPath, c.Game.FiveMPath) = (gta, Path.Combine(_home.Root, "FiveM")));

        // An unsigned file gains 10 confidence; in a FiveM location it also gains a severity step.
        Assert.Equal([("asi", Severity.Medium, 50, "dinput8.asi"), ("plugin", Severity.High, 50, "overlay.dll")],
            context.Findings.Where(f => f.Category == FindingCategory.GameIntegrity).OrderBy(f => f.Metadata["rule"])
                .Select(f => (f.Metadata["rule"], f.Severity, f.Confidence, Path.GetFileName(f.ArtifactPath))));
    }

    [Fact]
    public async Task FileSystem_ExtraRootFiles_MatchedByNameAndByHash()
    {
        byte[] payload = "renamed cheat payload"u8.ToArray();
        // Cheat.exe matches the lower case name indicator despite the case difference; update.exe
        // matches only by hash because its name is not listed anywhere.
        var named = Place("extra/tools/Cheat.exe", "cheat"u8.ToArray());
        var hashed = Place("extra/update.exe", payload);

        // The drive pass hashes none of this machine's own files.
        var (context, _) = await RunModule(new FileSystemModule(), $$"""
            "indicators": [{"id": "n", "name": "Named", "fileNames": ["cheat.exe"]},
                           {"id": "h", "name": "Hashed", "sha256": ["{{Sha256(payload)}}"]}]
            """, new ScanOptions { ExtraRoots = [Path.Combine(_home.Root, "extra")], MaxDriveHashes = 0 });

        // The hash match is Critical and the name match is High; ordering by indicator id puts h
        // before n.
        Assert.Equal([(hashed, "h", "SHA-256", Severity.Critical), (named, "n", "file name", Severity.High)],
            // The drive pass also walks this machine's own drives; only the test's files count here.
            context.Findings.Where(f => f.IndicatorId is not null && f.ArtifactPath!.StartsWith(_home.Root)).OrderBy(f => f.IndicatorId)
                .Select(f => (f.ArtifactPath, f.IndicatorId, f.Metadata["matchedOn"], f.Severity)));
    }

    [Fact]
    public async Task FileSystem_ContentStringsAndYaraRules_MatchFileContent()
    {
        // Content is searched in executables in user-writable folders, such as Downloads.
        var lower = Place("HOME/Downloads/lib.exe", "xx cheatcore xx"u8.ToArray());
        // Only the lower case content string is expected to match, so content search is case
        // sensitive; a YARA hit is reported with the id "YARA:" plus the rule name.
        var yara = Place("HOME/Downloads/data.exe", "xx inject-payload xx"u8.ToArray());

        var (context, _) = await RunModule(new FileSystemModule(), """
            "indicators": [{"id": "upper", "name": "Upper", "contentStrings": ["CheatCore"], "minContentMatches": 1},
                           {"id": "lower", "name": "Lower", "contentStrings": ["cheatcore"], "minContentMatches": 1}],
            "yaraRules": ["rule Injector { strings: $a = \"inject-payload\" condition: $a }"]
            """, new ScanOptions { MaxDriveHashes = 0 });

        // Ordinal ordering puts the upper case Y of "YARA:Injector" before the lower case l.
        Assert.Equal([(yara, "YARA:Injector"), (lower, "lower")],
            context.Findings.Where(f => f.ArtifactPath!.StartsWith(_home.Root)).OrderBy(f => f.IndicatorId, StringComparer.Ordinal)
                .Select(f => (f.ArtifactPath, f.IndicatorId)));
    }

    [Fact]
    public async Task Archives_ZipEntries_MatchedByNameAndByHash()
    {
        byte[] payload = "packed cheat payload"u8.ToArray();
        void Zip(string name, string entry, byte[] content)
        {
            // Each zip holds one entry. The stream is disposed before the archive, so the entry is
            // written before the archive is closed.
            using var zip = ZipFile.Open(Place("HOME/Downloads/" + name, []), ZipArchiveMode.Update);
            using var stream = zip.CreateEntry(entry).Open();
            stream.Write(content);
        }
        // The pack.zip entry matches by name, and the tools.zip entry matches by the hash of its
        // content because helper.dll is not listed.
        Zip("pack.zip", "bin/Cheat.exe", "cheat"u8.ToArray());
        Zip("tools.zip", "x64/helper.dll", payload);

        var (context, _) = await RunModule(new ArchiveModule(), $$"""
            "indicators": [{"id": "n", "name": "Named", "fileNames": ["cheat.exe"]},
                           {"id": "h", "name": "Hashed", "sha256": ["{{Sha256(payload)}}"]}]
            """);

        // The entry metadata keeps the path inside the archive with forward slashes, as it was
        // created.
        Assert.Equal([("x64/helper.dll", "h", "SHA-256"), ("bin/Cheat.exe", "n", "file name")],
            context.Findings.OrderBy(f => f.IndicatorId).Select(f => (f.Metadata["entry"], f.IndicatorId, f.Metadata["matchedOn"])));
    }

    [Fact]
    public async Task Macros_NoRecoilLuaScript_InGHubFolder()
    {
        // While button 1 is held, the script repeats a downward mouse move and a sleep, all inside
        // one OnEvent handler.
        const string noRecoil = """
            EnablePrimaryMouseButtonEvents(true)
            function OnEvent(event, arg)
                if event == "MOUSE_BUTTON_PRESSED" and arg == 1 then
                    repeat
                        MoveMouseRelative(0, 4)
                        Sleep(12)
                    until not IsMouseButtonPressed(1)
                end
            end
            """;
        // Placed under XDG_DATA_HOME/LGHUB/scripts, the folder this test expects MacroModule to
        // search.
        var script = Place("XDG_DATA_HOME/LGHUB/scripts/recoil.lua", Encoding.ASCII.GetBytes(noRecoil));

        var (context, _) = await RunModule(new MacroModule());

        // Assert.Single also proves that no other finding is raised for the script.
        var finding = Assert.Single(context.Findings);
        Assert.Equal((script, Severity.Medium, "NoRecoil"), (finding.ArtifactPath, finding.Severity, finding.Metadata["macroType"]));
        // A fire check and a mouse move in different handlers are not a no-recoil macro.
        Assert.Equal(MacroModule.MacroKind.Script, MacroModule.Classify(
            "function OnEvent(e, arg) if IsMouseButtonPressed(1) then end end\nfunction OnEvent(e, arg) MoveMouseRelative(0, 4) end", lua: true));
    }

    [Fact]
    public void RecycleBinParser_ReadsVersion1And2Records()
    {
        // RecycleBinModule only reads <drive>\$Recycle.Bin on fixed drives, so the parser is tested here.
        const string original = @"C:\Users\bob\Downloads\cheat.exe";
        // The deletion time must round-trip exactly through each record version.
        var deleted = new DateTimeOffset(2025, 5, 4, 3, 2, 1, TimeSpan.Zero);
        foreach (var version in new[] { 1, 2 })
        {
            var path = Place($"$I{version}ABCDE.exe", ArtifactBuilders.RecycleBinInfo(version, original, 4096, deleted));
            Assert.True(RecycleBinParser.TryParse(path, out var name, out var when, out var size));
            Assert.Equal((original, deleted, 4096L), (name, when!.Value, size));
        }

        // A version 2 record cut short yields the path that is there; an unknown version none.
        Assert.True(RecycleBinParser.TryParse(ArtifactBuilders.RecycleBinInfo(2, original, 1, deleted)[..^10], out var cut, out _, out _));
        // After 10 bytes are cut, the expected name is the original path without its last four
        // characters.
        Assert.Equal(original[..^4], cut);
        Assert.False(RecycleBinParser.TryParse(new byte[600], out _, out _, out _));
    }
}
