using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Programs that start with Windows: the Run and RunOnce keys, the Startup folders, the
/// scheduled tasks and the services, and programs Windows loads into others (Winlogon Shell and
/// Userinit, AppInit_DLLs, Image File Execution Options debuggers). Each program is matched
/// against the definitions; one that matches nothing but starts, unsigned, from a folder the user
/// can write to is reported for a look. Kernel driver services stay with DriverModule.
/// </summary>
public sealed class PersistenceModule : IScanModule
{
    private static readonly string[] RunKeys =
        [@"Microsoft\Windows\CurrentVersion\Run", @"Microsoft\Windows\CurrentVersion\RunOnce"];

    public string Name => "Persistence";
    public string Description => "Checking Run keys, Startup folders, scheduled tasks, services and programs Windows loads for cheat programs";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        RunKeyEntries(context, run, ct);
        StartupFolders(context, run, ct);
        ScheduledTasks(context, run, ct);
        Services(context, run, ct);
        LoadedPrograms(context, run, ct);
        return Task.CompletedTask;
    }

    private static void RunKeyEntries(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        foreach (var (hive, label) in new[] { (RegistryHive.CurrentUser, "HKCU"), (RegistryHive.LocalMachine, "HKLM") })
        foreach (var software in new[] { "Software", @"Software\WOW6432Node" })
        foreach (var sub in RunKeys)
        {
            ct.ThrowIfCancellationRequested();
            var path = software + @"\" + sub;
            // Reg gives null for a missing key, and everywhere off Windows.
            using var key = Reg.Open(hive, path);
            if (key is null) continue;
            // The key's write time is the latest change to any of its values.
            var written = OfflineHive.LastWrite(key);
            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is string command)
                    Check(context, run, "Run key", $@"{label}\{path}\{name}", command, written);
            }
        }
    }

    private static void StartupFolders(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        string[] startup = ["Microsoft", "Windows", "Start Menu", "Programs", "Startup"];
        foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
        {
            var folder = Path.Combine([Environment.GetFolderPath(root), .. startup]);
            if (!Directory.Exists(folder)) continue;
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                ct.ThrowIfCancellationRequested();
                if (Path.GetFileName(file).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                // A shortcut starts its target; any other file in the folder is opened itself.
                var target = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? LnkParser.TargetPath(file) : file;
                if (target is null) continue;
                // Quoted, as the path is one program whatever spaces it holds ("Start Menu").
                Check(context, run, "Startup folder", file, $"\"{target}\"",
                    new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero));
            }
        }
    }

    private static void ScheduledTasks(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // The System folder is empty off Windows.
        var system = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var tasks = Path.Combine(system, "Tasks");
        if (system.Length == 0 || !Directory.Exists(tasks)) return;

        var unreadable = 0;
        foreach (var file in Directory.EnumerateFiles(tasks, "*",
                     new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            ct.ThrowIfCancellationRequested();
            XDocument task;
            try { task = XDocument.Load(file); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
            {
                unreadable++;
                continue;
            }
            var written = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
            // The task's name is its path under the Tasks folder, as Task Scheduler shows it.
            var entry = file[tasks.Length..];
            foreach (var exec in task.Descendants().Where(e => e.Name.LocalName == "Exec"))
            {
                var program = Child(exec, "Command")?.Trim();
                if (string.IsNullOrEmpty(program)) continue;
                // Command holds the program alone, spaces and all; quoting it keeps it in one piece.
                var command = (program.StartsWith('"') ? program : $"\"{program}\"") +
                              (Child(exec, "Arguments") is { Length: > 0 } arguments ? " " + arguments : "");
                Check(context, run, "scheduled task", entry, command, written);
            }
        }
        if (unreadable > 0)
            run.Partial($"{unreadable:N0} scheduled task file(s) could not be read" + (context.IsElevated ? "." : " (needs administrator)."));
    }

    private static void Services(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        const string services = @"SYSTEM\CurrentControlSet\Services";
        using var root = Reg.Open(RegistryHive.LocalMachine, services);
        foreach (var name in root?.GetSubKeyNames() ?? [])
        {
            ct.ThrowIfCancellationRequested();
            var path = $@"{services}\{name}";
            using var key = Reg.Open(RegistryHive.LocalMachine, path);
            // 0x10 and 0x20 mark a service in its own process or in a shared one (svchost).
            if (key?.GetValue("Type") is not int type || (type & 0x30) == 0) continue;
            if (key.GetValue("ImagePath") is string command)
                Check(context, run, "service", $@"HKLM\{path}\ImagePath", command, OfflineHive.LastWrite(key));
            // A service hosted by svchost names its DLL here; quoting keeps a path with spaces in one piece.
            using var parameters = Reg.Open(RegistryHive.LocalMachine, path + @"\Parameters");
            if (parameters?.GetValue("ServiceDll") is string dll)
                Check(context, run, "service", $@"HKLM\{path}\Parameters\ServiceDll", $"\"{dll.Trim('"')}\"",
                    OfflineHive.LastWrite(parameters));
        }
    }

    private static void LoadedPrograms(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        // Shell and Userinit list programs split at commas; AppInit_DLLs lists DLLs split at spaces or commas.
        foreach (var (sub, name, source, separators) in new[]
                 { ("Winlogon", "Shell", "Winlogon", ","), ("Winlogon", "Userinit", "Winlogon", ","), ("Windows", "AppInit_DLLs", "AppInit_DLLs", ", ") })
        {
            using var key = Reg.Open(RegistryHive.LocalMachine, $@"{nt}\{sub}");
            if (key?.GetValue(name) is not string list) continue;
            foreach (var item in list.Split(separators.ToCharArray(), StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                Check(context, run, source, $@"HKLM\{nt}\{sub}\{name}", item, OfflineHive.LastWrite(key));
        }

        // A Debugger under Image File Execution Options starts in place of the program its key names.
        const string ifeo = nt + @"\Image File Execution Options";
        using var options = Reg.Open(RegistryHive.LocalMachine, ifeo);
        foreach (var name in options?.GetSubKeyNames() ?? [])
        {
            ct.ThrowIfCancellationRequested();
            using var key = Reg.Open(RegistryHive.LocalMachine, $@"{ifeo}\{name}");
            if (key?.GetValue("Debugger") is string debugger)
                Check(context, run, "IFEO debugger", $@"HKLM\{ifeo}\{name}\Debugger", debugger, OfflineHive.LastWrite(key));
        }
    }

    private static string? Child(XElement element, string name) =>
        element.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;

    /// <summary>
    /// Matches the program an autostart entry starts; a program that matches nothing is reported
    /// when it sits in a user-writable location and is not signed by a trusted publisher.
    /// </summary>
    private static void Check(ScanContext context, ModuleRun run, string source, string entry, string command, DateTimeOffset? written)
    {
        var exe = ExecutableFromCommand(command);
        if (exe is null) return;
        run.Examined();
        var metadata = new Dictionary<string, string> { ["entry"] = entry, ["command"] = command };
        if (context.MatchArtifact(run, exe, source, EvidenceKind.Configuration, written, metadata) is not null) return;

        if (!Path.IsPathFullyQualified(exe) || !PathUtil.IsUserWritableLocation(exe)) return;
        var signature = SignatureVerifier.Verify(exe);
        if (signature.IsTrusted) return;

        var exists = File.Exists(exe);
        metadata["source"] = source;
        metadata["signature"] = signature.State.ToString();
        metadata["fileExists"] = exists ? "yes" : "no";
        run.Report(FindingCategory.Persistence, Severity.Medium, EvidenceKind.Configuration, 30,
            $"{Path.GetFileName(exe)} starts with Windows from a user folder ({source})",
            $"The {source} entry \"{entry}\" starts \"{exe}\", which sits in a folder the user can write to and is " +
            (exists ? $"not signed by a trusted publisher ({signature.State})." : "no longer on disk.") +
            " Cheat loaders often start with Windows this way, but so do many small tools: check what the program is.",
            exe, written, metadata,
            sha256: exists ? FileHasher.Sha256(exe) : null);
    }

    /// <summary>
    /// The program a command line starts: environment variables expanded and quotes removed;
    /// <c>cmd /c start "" X</c>, <c>rundll32 X,entry</c> and <c>powershell … -File X</c> give X.
    /// Null for an empty command.
    /// </summary>
    public static string? ExecutableFromCommand(string command)
    {
        var text = Environment.ExpandEnvironmentVariables(command).Trim();
        if (text.Length == 0) return null;
        var (program, _, rest) = NextToken(text, program: true);

        switch (Path.GetFileNameWithoutExtension(PathUtil.FileNameKey(program)))
        {
            case "cmd":
                // cmd's own switches (/c, /k…), then "start" with its switches (/min, /b…) and its
                // window title, which is the first quoted argument.
                rest = SkipSwitches(rest);
                if (NextToken(rest) is { Quoted: false } start && start.Value.Equals("start", StringComparison.OrdinalIgnoreCase))
                {
                    rest = SkipSwitches(start.Rest);
                    if (NextToken(rest) is { Quoted: true } title) rest = SkipSwitches(title.Rest);
                }
                return rest.Trim().Length > 0 ? ExecutableFromCommand(rest) : program;

            case "rundll32":
                // The DLL comes before the comma that names its entry point.
                var dll = NextToken(rest).Value.Split(',')[0].Trim();
                return dll.Length > 0 ? dll : program;

            case "powershell" or "pwsh":
                for (var args = rest; args.Length > 0;)
                {
                    var token = NextToken(args);
                    args = token.Rest;
                    if (!token.Quoted && token.Value.Equals("-File", StringComparison.OrdinalIgnoreCase))
                        return NextToken(args).Value is { Length: > 0 } script ? script : program;
                }
                return program;

            default:
                return program.Length > 0 ? program : null;
        }
    }

    private readonly record struct Token(string Value, bool Quoted, string Rest);

    /// <summary>
    /// The first argument of a command line: a quoted one without its quotes, else up to the next
    /// space. An unquoted program path with spaces (<c>C:\Program Files\App\app.exe -x</c>) runs
    /// to its ".exe".
    /// </summary>
    private static Token NextToken(string text, bool program = false)
    {
        text = text.TrimStart();
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            return close < 0 ? new(text[1..], true, "") : new(text[1..close], true, text[(close + 1)..]);
        }
        var end = text.IndexOf(' ');
        if (program && end > 0 && text.Length > 2 && text[1] == ':')
        {
            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe > end && !text[..exe].Contains('"') && (exe + 4 == text.Length || text[exe + 4] == ' '))
                end = exe + 4;
        }
        return end < 0 ? new(text, false, "") : new(text[..end], false, text[end..]);
    }

    private static string SkipSwitches(string text)
    {
        while (NextToken(text) is { Quoted: false, Value: ['/', ..] } token) text = token.Rest;
        return text;
    }
}
