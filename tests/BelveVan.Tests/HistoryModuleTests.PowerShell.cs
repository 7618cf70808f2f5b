using BelveVan.Core.Modules;
using BelveVan.Shared;
using Xunit;
using static BelveVan.Tests.TestHome;

namespace BelveVan.Tests;

public sealed partial class HistoryModuleTests
{
    [Fact]
    public async Task PowerShellHistory_ListedToolAndCleaningCommands_AreReported()
    {
        File.WriteAllText(Path.Combine(Dir(Config, "Microsoft", "Windows", "PowerShell", "PSReadLine"), "ConsoleHost_history.txt"),
            "wevtutil cl System\n& \"C:\\Tools\\cheatx.exe\" --inject\nGet-ChildItem `\n  -Force\nwevtutil cl Security\n");

        var (context, run) = await Run(new PowerShellHistoryModule());

        Assert.Equal(4, run.ItemsExamined); // the two-line command is one
        Assert.Equal(2, context.Findings.Count);
        var tool = Assert.Single(context.Findings, f => f.IndicatorId == "cheatx");
        Assert.Equal((EvidenceKind.Execution, "PowerShell history", "3 of 4 (1 = most recent)"),
            (tool.Kind, tool.Metadata["source"], tool.Metadata["position"]));
        var cleaning = Assert.Single(context.Findings, f => f.Category == FindingCategory.AntiForensics);
        Assert.Equal(("pshistory:eventlog", "wevtutil cl System\nwevtutil cl Security"),
            (cleaning.Subject, cleaning.Metadata["commands"]));
    }
}
