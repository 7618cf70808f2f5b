using System.Text;
using BelveVan.Core.Detection;
using BelveVan.Core.Modules;
using BelveVan.Core.Scanning;
using Xunit;

namespace BelveVan.Tests;

[Collection("Environment")]
public class PersistenceTests
{
    const string Definitions = """
        "version": "1", "indicators": [
          {"id": "test-loader", "name": "TestLoader", "fileNames": ["loader.exe"], "domains": ["cheat.example"]}
        ]
        """;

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
    public void MatchHost_MatchesSubdomainsOfListedDomainsOnly()
    {
        var db = DetectionDatabase.FromBytes(Encoding.UTF8.GetBytes("{" + Definitions + "}"), null, "test");
        Assert.Equal("test-loader", DnsCacheModule.MatchHost(db, "cdn.eu.cheat.example")?.Indicator.Id);
        Assert.Null(DnsCacheModule.MatchHost(db, "mycheat.example"));
    }

    [Fact]
    public async Task StartupShortcutToListedProgram_IsReported()
    {
        using var home = new TestHome();
        var startup = TestHome.Dir(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        File.WriteAllBytes(Path.Combine(startup, "Loader.lnk"), ArtifactBuilders.ShellLink(@"C:\Tools\loader.exe"));

        var (context, _) = await TestHome.RunModule(new PersistenceModule(), Definitions);

        var finding = Assert.Single(context.Findings);
        Assert.Equal(("test-loader", @"C:\Tools\loader.exe"), (finding.IndicatorId, finding.ArtifactPath));
        Assert.Equal("Startup folder", finding.Metadata["source"]);
        Assert.EndsWith("Loader.lnk", finding.Metadata["entry"]);
    }
}
