/*
 * Scans Logitech, Razer and AutoHotkey locations for mouse macros and running AutoHotkey
 * processes, and reports each hit on the ModuleRun. Logitech and AutoHotkey text goes through
 * ReadText and then Classify, which applies pattern regexes and returns a MacroKind; Report maps
 * that kind to a severity, a weight and wording. Razer files and AutoHotkey processes are reported
 * on presence alone, with no classification. Work runs synchronously, and cancellation is checked
 * only in the Logitech and AutoHotkey file loops.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Looks for mouse macros that give an advantage in PvP: Logitech G HUB lua scripts and Logitech Gaming
/// Software profiles, Razer Synapse macro files, AutoHotkey scripts on disk and running AutoHotkey processes.
/// Scripts are classified as no-recoil, rapid-fire or a plain script.
/// </summary>
public sealed partial class MacroModule : IScanModule
{
    public string Name => "Macros";
    public string Description => "Checking Logitech, Razer and AutoHotkey macros for no-recoil and rapid-fire scripts";
    public bool RequiresElevation => false;

    /// <summary>
    /// Does all work before returning an already completed task.
    /// </summary>
    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // G HUB keeps scripts inside its settings database as well as in lua files on disk.
        List<string> scriptFiles = [];
        // Searches up to four levels deep, keeping lua files and any file whose name begins with
        // settings.db.
        scriptFiles.AddRange(Files(Path.Combine(local, "LGHUB"), "*", 4).Where(f =>
            f.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)
            || Path.GetFileName(f).StartsWith("settings.db", StringComparison.OrdinalIgnoreCase)));
        // Layouts made with the Logitech software keep the actual button actions in plain XML.
        scriptFiles.AddRange(Files(Path.Combine(local, "Logitech", "Logitech Gaming Software", "profiles"),
            "*.xml", 1));
        // Every file is counted as examined, even when it is unreadable or too large.
        foreach (var file in scriptFiles)
        {
            ct.ThrowIfCancellationRequested();
            run.Examined();
            var text = ReadText(file);
            // A settings database is split into its embedded scripts; any other file is treated as
            // one script. A null read becomes a single null entry, which Classify turns into None.
            var scripts = Path.GetFileName(file).StartsWith("settings.db", StringComparison.OrdinalIgnoreCase)
                ? GHubScripts(text) : [text];
            // Max relies on the enum order, so the strongest kind among the scripts wins; for
            // example Script plus RapidFire gives RapidFire.
            var kind = scripts.Select(s => Classify(s, lua: true)).DefaultIfEmpty(MacroKind.None).Max();
            if (kind != MacroKind.None)
                Report(run, file, kind, "Logitech mouse script", context);
        }

        foreach (var file in Files(Path.Combine(local, "Razer"), "*", 6)
                     .Concat(Files(Path.Combine(common, "Razer"), "*", 6))
                     .Where(f => Path.GetFileName(f).Contains("macro", StringComparison.OrdinalIgnoreCase)))
        {
            run.Examined();
            // Razer files last written before the cutoff are counted but not reported.
            if (new FileInfo(file).LastWriteTimeUtc < context.CutoffUtc.UtcDateTime) continue;
            run.Report(FindingCategory.KnownCheatArtifact, Severity.Info, EvidenceKind.Presence, 10,
                "Razer Synapse macro file",
                "Razer Synapse stores recorded macros here. Macros are allowed on many servers; check what it does if recoil or fire rate looks unnatural.",
                file, new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero), subject: "macro:razer");
        }

        // These four user folders are searched to depth 3 for .ahk files only.
        foreach (var scriptDir in new[] { Path.Combine(home, "Desktop"), Path.Combine(home, "Documents"),
                     Path.Combine(home, "Downloads"), Path.Combine(home, "AppData", "Local", "Temp") })
        foreach (var file in Files(scriptDir, "*.ahk", 3))
        {
            ct.ThrowIfCancellationRequested();
            run.Examined();
            var kind = Classify(ReadText(file), lua: false);
            // Plain AutoHotkey scripts are not reported, unlike plain Logitech scripts.
            if (kind is MacroKind.RapidFire or MacroKind.NoRecoil)
                Report(run, file, kind, "AutoHotkey script", context);
        }

        // A running AutoHotkey process means a script is active right now; one finding is enough.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Only processes whose names start with AutoHotkey lead to the report below; other
                // processes reach continue first.
                if (!process.ProcessName.StartsWith("AutoHotkey", StringComparison.OrdinalIgnoreCase)) continue;
                run.Report(FindingCategory.LiveProcess, Severity.Low, EvidenceKind.Live, 25,
                    "AutoHotkey is running",
                    "An AutoHotkey script is running during the scan. It can be harmless (hotkeys) or a macro; ask what it does.",
                    subject: "macro:ahk-live");
            }
            // Reached only after a report, so at most one live-process finding is made.
            break;
        }

        return Task.CompletedTask;
    }

    private static void Report(ModuleRun run, string file, MacroKind kind, string what, ScanContext context)
    {
        // File.GetLastWriteTimeUtc returns UTC, so a zero offset keeps the instant unchanged.
        var when = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
        var (severity, weight, title, detail) = kind switch
        {
            MacroKind.NoRecoil => (Severity.Medium, 50, "No-recoil macro in " + what,
                "The script moves the mouse while the fire button is held, which is how no-recoil macros work. This gives an unfair advantage in PvP."),
            MacroKind.RapidFire => (Severity.Medium, 40, "Rapid-fire macro in " + what,
                "The script repeatedly presses the fire button in a loop, which is how rapid-fire macros work."),
            _ => (Severity.Info, 10, what + " present",
                "A mouse script exists. Most are harmless (DPI shifts, media keys); it was not recognised as recoil or rapid-fire."),
        };
        // Only plain scripts older than the cutoff are dropped; no-recoil and rapid-fire findings
        // are reported whatever their age.
        if (when < context.CutoffUtc && kind == MacroKind.Script) return;
        run.Report(FindingCategory.KnownCheatArtifact, severity, EvidenceKind.Presence, weight, title, detail,
            path: file, timestamp: when, metadata: new() { ["macroType"] = kind.ToString() },
            subject: "macro:" + Path.GetFileName(file));
    }

    /// <summary>Classify macro source text. Lua is the Logitech G HUB scripting language.</summary>
    public static MacroKind Classify(string text, bool lua)
    {
        // Covers null from ReadText for unreadable or oversized files.
        if (string.IsNullOrEmpty(text)) return MacroKind.None;
        if (lua)
        {
            // Text with neither an OnEvent call nor EnablePrimaryMouseButtonEvents is not treated
            // as a G HUB script at all.
            if (!LuaScript().IsMatch(text)) return MacroKind.None;
            // Split into handlers first so a loop in one handler is not matched against a button press in another.
            var kind = MacroKind.Script;
            foreach (var handler in LuaBlocks(text))
            {
                bool fire = LuaFireHeld().IsMatch(handler);
                // NoRecoil is the highest kind, so it returns at once; RapidFire is only recorded,
                // because a later handler may still turn out to be NoRecoil.
                if (fire && LuaMove().IsMatch(handler)) return MacroKind.NoRecoil;
                if (fire && LuaClickLoop().IsMatch(handler)) kind = MacroKind.RapidFire;
            }
            return kind;
        }
        // AutoHotkey text is matched as a whole, so the held-button and move patterns may come
        // from different parts of the script.
        var fireAhk = AhkFireHeld().IsMatch(text);
        if (fireAhk && AhkMove().IsMatch(text)) return MacroKind.NoRecoil;
        if (fireAhk && AhkClick().IsMatch(text)) return MacroKind.RapidFire;
        return MacroKind.Script;
    }

    /// <summary>Split lua source into its handler functions so patterns can only match within one.</summary>
    private static IEnumerable<string> LuaBlocks(string text)
    {
        // The first handler start is skipped so that text before it joins the first block. With
        // handlers at 10 and 200 in 300 characters, the ends are 200 and 300, giving blocks 0..200
        // and 200..300. With no handler, the whole text is one block.
        var starts = LuaHandler().Matches(text).Select(m => m.Index).Skip(1).Append(text.Length);
        int begin = 0;
        foreach (var end in starts)
        {
            yield return text[begin..end];
            begin = end;
        }
    }

    /// <summary>
    /// Pull the quoted, JSON-escaped strings that look like lua scripts out of the G HUB database
    /// and decode them. If none are found, the whole text is returned.
    /// </summary>
    public static IEnumerable<string> GHubScripts(string text)
    {
        // Empty or null input comes back unchanged as one entry.
        if (string.IsNullOrEmpty(text)) return [text];
        var found = new List<string>();
        foreach (Match m in JsonString().Matches(text))
        {
            if (!LuaScript().IsMatch(m.Value)) continue;
            // Deserialize turns the JSON escapes such as \n and \" back into real characters; if
            // that fails, the raw quoted text is kept so it is still classified.
            try { found.Add(JsonSerializer.Deserialize<string>(m.Value)!); }
            catch (JsonException) { found.Add(m.Value); }
        }
        return found.Count > 0 ? found : [text];
    }

    private static string? ReadText(string file)
    {
        try
        {
            var info = new FileInfo(file);
            // Files over 8 MiB are skipped and read as null.
            if (info.Length > MaxScriptBytes) return null;
            // Sharing read, write and delete lets the file be read while the owning application
            // holds it open.
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            var data = new byte[info.Length];
            // If the file shrinks after Length was read, ReadExactly throws EndOfStreamException,
            // an IOException, and the catch below returns null.
            stream.ReadExactly(data);
            // Latin1 maps each byte to one character, so any binary content, such as the settings
            // database, decodes without error.
            return System.Text.Encoding.Latin1.GetString(data);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// A depth of 1 searches only the given folder; a larger depth recurses up to that many levels.
    /// </summary>
    private static IEnumerable<string> Files(string dir, string pattern, int depth)
    {
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        try
        {
            // ToList runs inside the try, so errors raised during enumeration are caught; Take
            // caps each folder at 5000 files.
            return Directory.EnumerateFiles(dir, pattern, new EnumerationOptions
            {
                RecurseSubdirectories = depth > 1, MaxRecursionDepth = depth, IgnoreInaccessible = true,
            }).Take(5000).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }

    private const long MaxScriptBytes = 8L * 1024 * 1024;

    // Lua (Logitech G HUB)
    [GeneratedRegex(@"\bOnEvent\s*\(|EnablePrimaryMouseButtonEvents")]
    private static partial Regex LuaScript();
    [GeneratedRegex(@"\bfunction\s+OnEvent\s*\(")]
    private static partial Regex LuaHandler();
    /// <summary>
    /// The atomic group consumes escape pairs like \" as units, so a match ends only at an
    /// unescaped closing quote.
    /// </summary>
    [GeneratedRegex(@"""(?>[^""\\]+|\\.)*""")]
    private static partial Regex JsonString();
    /// <summary>
    /// The second alternative requires arg == 1 within 40 characters on the same line, because .
    /// does not cross a newline without Singleline.
    /// </summary>
    [GeneratedRegex(@"IsMouseButtonPressed\s*\(\s*1\s*\)|MOUSE_BUTTON_PRESSED""?\s*(and|then)?.{0,40}arg\s*==\s*1")]
    private static partial Regex LuaFireHeld();
    /// <summary>
    /// Matches only when the second argument starts with a digit, so a negative second argument is
    /// not matched.
    /// </summary>
    [GeneratedRegex(@"MoveMouseRelative\s*\(\s*-?\d*\s*,\s*\d")]
    private static partial Regex LuaMove();
    /// <summary>
    /// Matches a press of button 1 anywhere in the handler; the pattern itself does not look for a
    /// loop.
    /// </summary>
    [GeneratedRegex(@"(PressMouseButton|PressAndReleaseMouseButton)\s*\(\s*1\s*\)", RegexOptions.Singleline)]
    private static partial Regex LuaClickLoop();

    // AutoHotkey
    [GeneratedRegex(@"GetKeyState\s*\(\s*""?LButton""?|~?\*?LButton::|GetKeyState,\s*\w+,\s*LButton", RegexOptions.IgnoreCase)]
    private static partial Regex AhkFireHeld();
    /// <summary>
    /// Matches mouse_event anywhere, or a MouseMove call ending in the R (relative) option, in
    /// either command or function syntax.
    /// </summary>
    [GeneratedRegex(@"mouse_event|MouseMove\s*,?\s*-?\d+\s*,\s*-?\d+\s*(,\s*\d+\s*)?,\s*R\b|MouseMove\s*\(.*""R""", RegexOptions.IgnoreCase)]
    private static partial Regex AhkMove();
    /// <summary>
    /// Multiline anchors each alternative at the start of a line, so a Click or LButton send only
    /// counts as the first command on its line.
    /// </summary>
    [GeneratedRegex(@"^\s*(Click|Send\s*,?\s*\{LButton\}|SendInput\s*,?\s*\{Click\})", RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex AhkClick();

    /// <summary>
    /// Values are ordered by severity so that Max over kinds picks the worst one; None is the
    /// default value.
    /// </summary>
    public enum MacroKind
    {
        None = 0,
        Script = 1,
        RapidFire = 2,
        NoRecoil = 3,
    }
}
