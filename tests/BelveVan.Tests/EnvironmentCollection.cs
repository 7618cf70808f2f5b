using System.Text;
using BelveVan.Core.Detection;
using BelveVan.Core.Scanning;
using Xunit;

namespace BelveVan.Tests;

/// <summary>Tests that point HOME / XDG_* at a test folder run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public class EnvironmentCollection;

/// <summary>
/// Points HOME, ApplicationData (XDG_CONFIG_HOME), LocalApplicationData (XDG_DATA_HOME) and the temp
/// folder (TMPDIR) into a new test folder until disposed. For tests in the Environment collection.
/// </summary>
internal sealed class TestHome : IDisposable
{
    static readonly string[] Variables = ["HOME", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "TMPDIR"];
    readonly Dictionary<string, string?> _saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("belvevan-test-").FullName;

    public TestHome()
    {
        foreach (var variable in Variables)
            Environment.SetEnvironmentVariable(variable, Dir(Root, variable));
    }

    public void Dispose()
    {
        foreach (var (variable, value) in _saved)
            Environment.SetEnvironmentVariable(variable, value);
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>Creates the folder (and its parents) and returns its full path.</summary>
    public static string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine(parts)).FullName;

    /// <summary>
    /// Runs one module as ScanEngine.RunModuleAsync does (its own ModuleRun, on a worker thread),
    /// against definitions given as the members of the definitions JSON object.
    /// </summary>
    public static async Task<(ScanContext Context, ModuleRun Run)> RunModule(IScanModule module, string definitions = "",
        ScanOptions? options = null, Action<ScanContext>? setup = null)
    {
        var database = DetectionDatabase.FromBytes(Encoding.UTF8.GetBytes("{" + definitions + "}"), null, "test");
        var context = new ScanContext(options ?? new ScanOptions(), database);
        setup?.Invoke(context);
        var run = new ModuleRun(context, module.Name);
        await Task.Run(() => module.RunAsync(context, run, CancellationToken.None));
        return (context, run);
    }
}
