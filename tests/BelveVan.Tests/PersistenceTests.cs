/*
 * Tests PersistenceModule in two ways: how it pulls the executable path out of a launch command,
 * and how files and shortcuts in the Startup folder are matched against a loader indicator. The
 * Startup folder is built under the ApplicationData path after TestHome is created, so the module
 * reads the test's files rather than the machine's own.
 */
using BelveVan.Core.Modules;
using Xunit;

namespace BelveVan.Tests;

[Collection("Environment")]
public class PersistenceTests
{
    const string Definitions = """
        "version": "1", "indicators": [
          {"id": "test-loader", "name": "TestLoader", "fileNames": ["loader.exe", "loader.bat"]}
        ]
        """;

    /// <summary>
    /// Launchers such as cmd start, rundll32 and powershell -File are skipped to reach the path
    /// they run. Quotes, trailing arguments and a comma entry point are dropped, and a command of
    /// only whitespace gives null.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Tool\\tool.exe\" --silent", @"C:\Program Files\Tool\tool.exe")]
    [InlineData("cmd /c start \"\" \"C:\\x\\tool.exe\" -a", @"C:\x\tool.exe")]
    [InlineData("rundll32.exe \"C:\\x\\helper.dll\",Start", @"C:\x\helper.dll")]
    [InlineData("rundll32 C:\\x\\helper.dll,Start 1", @"C:\x\helper.dll")]
    [InlineData("powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"C:\\x\\run.ps1\" -q", @"C:\x\run.ps1")]
    [InlineData("  ", null)]
    public void ExecutableFromCommand_UnwrapsLaunchers(string command, string? expected) =>
        Assert.Equal(expected, PersistenceModule.ExecutableFromCommand(command));

    [Fact]
    public async Task StartupShortcutAndFile_ListedPrograms_AreReported()
    {
        using var home = new TestHome();
        var startup = TestHome.Dir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        // For the shortcut, the finding's artifact path is the link target, while the entry
        // metadata keeps the .lnk file.
        File.WriteAllBytes(Path.Combine(startup, "Loader.lnk"), ArtifactBuilders.ShellLink(@"C:\Tools\loader.exe"));
        // A file in the folder is started itself; its path holds "Start Menu".
        var bat = Path.Combine(startup, "loader.bat");
        File.WriteAllText(bat, "@echo off");

        var (context, _) = await TestHome.RunModule(new PersistenceModule(), Definitions);

        // Both findings match test-loader: the shortcut through its target loader.exe, the batch
        // file through its own name.
        Assert.Equal([(bat, "loader.bat"), (@"C:\Tools\loader.exe", "Loader.lnk")],
            context.Findings.OrderBy(f => f.ArtifactPath, StringComparer.Ordinal).Select(f => (f.ArtifactPath!, Path.GetFileName(f.Metadata["entry"]))));
        Assert.All(context.Findings, f => Assert.Equal(("test-loader", "Startup folder"), (f.IndicatorId, f.Metadata["source"])));
    }
}
