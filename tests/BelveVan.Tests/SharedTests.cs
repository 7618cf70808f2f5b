/*
 * Tests the shared code in BelveVan.Shared: risk scoring, muting of findings, report signing,
 * sample analysis, editing of definitions and reading the server from a scanner file name. F
 * builds findings from module "M" with an optional indicator id and matchedOn metadata, the values
 * that RiskScorer and FindingRule key on.
 */
using System.Text;
using System.Text.Json;
using BelveVan.Shared;
using Xunit;

namespace BelveVan.Tests;

public class SharedTests
{
    static Finding F(FindingCategory c, Severity s, int conf, string title = "t", string? indicator = null, string? matchedOn = null)
    {
        var f = new Finding { Category = c, Severity = s, Confidence = conf, Title = title, IndicatorId = indicator, Module = "M" };
        // matchedOn is only added when given, so findings built without it have no such metadata
        // entry.
        if (matchedOn != null) f.Metadata["matchedOn"] = matchedOn;
        return f;
    }

    [Fact]
    public void Summarize_ConfirmedHashMatch_IsCheatDetected()
    {
        // A Critical known-cheat artifact matched on SHA-256 is enough for CheatDetected; the Low
        // finding is still counted but is not a headline.
        var s = RiskScorer.Summarize([F(FindingCategory.KnownCheatArtifact, Severity.Critical, 95, "Known cheat: X", "x", "SHA-256"),
                                      F(FindingCategory.HistoricalActivity, Severity.Low, 50, "Low thing")]);
        Assert.Equal(RiskVerdict.CheatDetected, s.Verdict);
        Assert.Equal("Cheat Detected", RiskVerdictText.Label(s.Verdict));
        Assert.Equal(["Known cheat: X"], s.Headlines);
        Assert.Equal((1, 1), (s.Critical, s.Low));
    }

    [Fact]
    public void Summarize_WithoutCheatEvidence_CapsScoreBelowCritical()
    {
        // Ten Critical anti-forensics findings at full confidence would score higher, but without
        // cheat evidence the score stops at 69 and the headlines at six.
        var findings = Enumerable.Range(0, 10).Select(i => F(FindingCategory.AntiForensics, Severity.Critical, 100, "Wiped " + i)).ToList();
        var s = RiskScorer.Summarize(findings);
        Assert.Equal(69, s.RiskScore);
        Assert.Equal(RiskVerdict.Suspicious, s.Verdict);
        Assert.Equal(6, s.Headlines.Count);
        // The same findings as cheat-specific evidence deny.
        findings.ForEach(f => f.Category = FindingCategory.LiveProcess);
        Assert.Equal(RiskVerdict.Critical, RiskScorer.Summarize(findings).Verdict);
        // A single Medium finding lifts an otherwise safe scan to LowRisk.
        Assert.Equal(RiskVerdict.LowRisk, RiskScorer.Summarize([F(FindingCategory.Hardware, Severity.Medium, 10)]).Verdict);
        Assert.Equal(RiskVerdict.Safe, RiskScorer.Summarize([F(FindingCategory.Hardware, Severity.Info, 10)]).Verdict);
    }

    [Fact]
    public void Muting_DropsRulesAndCorrelationsWhoseMembersAreAllMuted()
    {
        // The two titles differ in PID and a trailing path, yet they normalize to one key, so
        // muting that key mutes both findings.
        var a = F(FindingCategory.LiveProcess, Severity.Critical, 90, "Fatal (PID 8352): C:\\x");
        var b = F(FindingCategory.LiveProcess, Severity.Critical, 90, "Fatal (PID 8456)");
        var corr = F(FindingCategory.Correlation, Severity.High, 80, "Correlated", "ind");
        corr.RelatedFindingIds.AddRange([a.Id, b.Id]);
        // Normalize lower-cases the title, replaces the number with # and drops the text after the
        // colon.
        Assert.Equal("fatal (pid #)", FindingRule.Normalize(a.Title));
        Assert.Equal("M:fatal (pid #)", FindingRule.KeyOf(a));
        // A finding with an indicator id is keyed by that id alone, with no module prefix.
        Assert.Equal("ind", FindingRule.KeyOf(corr));

        var all = new List<Finding> { a, b, corr };
        // With both process findings muted, the correlation has only muted members, so it is
        // dropped too and the score falls to 0.
        var muted = FindingRule.SummarizeWithout(all, new HashSet<string> { "M:fatal (pid #)" });
        Assert.Equal(RiskVerdict.Safe, muted.Verdict);
        Assert.Equal(0, muted.RiskScore);
        // An empty mute set gives the same score as calling Summarize directly.
        Assert.Equal(RiskScorer.Summarize(all).RiskScore, FindingRule.SummarizeWithout(all, new HashSet<string>()).RiskScore);
    }

    [Fact]
    public void ReportSignature_VerifiesExactBodyOnly()
    {
        var key = Convert.ToBase64String(new byte[32]);
        var body = JsonSerializer.SerializeToUtf8Bytes(new ScanReport { ScanId = "s1" }, ReportJson.Options);
        var sig = ReportSignature.Compute(body, key);
        // Verify ignores surrounding spaces and letter case, since the padded upper case signature
        // passes.
        Assert.True(ReportSignature.Verify(body, key, " " + sig.ToUpperInvariant() + " "));
        // Flipping one bit near the end of the body is enough to fail verification.
        body[^2] ^= 1;
        Assert.False(ReportSignature.Verify(body, key, sig));
        Assert.False(ReportSignature.Verify(body, key, ""));
    }

    [Fact]
    public void SampleAnalyzer_HashesStringsAndVersionNames()
    {
        // ASCII strings followed by a UTF-16 ProductName key and its value; VersionNames returns
        // the value after the key.
        var data = Encoding.ASCII.GetBytes("\0\0aimbot loader.pdb\0\0Microsoft Corporation\0")
            .Concat(Encoding.Unicode.GetBytes("ProductName\0\0Super Menu\0")).ToArray();
        var (sha256, sha1) = SampleAnalyzer.Hashes(data);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant(), sha256);
        // A SHA-1 digest in hex is 40 characters long.
        Assert.Equal(40, sha1.Length);
        var strings = SampleAnalyzer.CandidateStrings(data, new HashSet<string>());
        Assert.Equal("aimbot loader.pdb", strings[0]);
        // Vendor strings such as Microsoft Corporation are filtered out of the candidate strings.
        Assert.DoesNotContain("Microsoft Corporation", strings);
        Assert.Equal(["Super Menu"], SampleAnalyzer.VersionNames(data));
    }

    /// <summary>
    /// The version is the date followed by a counter, here 2.
    /// </summary>
    const string Defs = "{\n  \"version\": \"2024.05.03.2\",\n  \"published\": \"2024-05-03\",\n  \"indicators\": [\n    {\n      \"id\": \"a\", \"name\": \"A\",\n      \"sha256\": [\"00\"], \"contentStrings\": []\n    }\n  ],\n  \"gameFileRules\": []\n}";

    [Fact]
    public void DefinitionsEditing_AddsIndicatorsValuesAndBumpsVersion()
    {
        // A name containing quotes must survive escaping into the JSON text.
        var json = SampleAnalyzer.AddIndicator(Defs, "b", "B \"x\"", "fam", "menu", "High", 80);
        // Adds sha256 11 (00 is already there, so it is not duplicated), sha1 22, a content string
        // and a file name that is stored in lower case.
        json = SampleAnalyzer.AddToIndicator(json, "a", ["11", "00"], ["22"], ["str"], ["Cheat.EXE"]);
        // Same date as the version, so the counter goes from 2 to 3; the later date on the next
        // bump resets it to 1.
        json = SampleAnalyzer.BumpVersion(json, new DateTime(2024, 5, 3));
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        Assert.Equal("2024.05.03.3", root.GetProperty("version").GetString());
        var inds = root.GetProperty("indicators");
        Assert.Equal("B \"x\"", inds[1].GetProperty("name").GetString());
        Assert.Equal(["00", "11"], inds[0].GetProperty("sha256").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal("cheat.exe", inds[0].GetProperty("fileNames")[0].GetString());
        Assert.Equal("22", inds[0].GetProperty("sha1")[0].GetString());
        Assert.Equal("2024.05.04.1", JsonDocument.Parse(SampleAnalyzer.BumpVersion(json, new DateTime(2024, 5, 4))).RootElement.GetProperty("version").GetString());
        // AddToIndicator throws for an id that is not in the list, and AddIndicator throws for
        // this minimal document.
        Assert.Throws<ArgumentException>(() => SampleAnalyzer.AddToIndicator(Defs, "zz", ["1"], [], []));
        Assert.Throws<ArgumentException>(() => SampleAnalyzer.AddIndicator("{\"indicators\": []}", "b", "B", "f", "t", "Low", 1));
    }

    /// <summary>
    /// Either - or _ may follow BelveVan, and a copy suffix like " (1)" is ignored. The text after
    /// @ gives the host, and an underscore before digits gives the port; localhost maps to http and
    /// the other host to https. A name with no port, or with no @ at all, gives null.
    /// </summary>
    [Theory]
    [InlineData("BelveVan-abcdef12345@scan.example.org_8443.exe", "https://scan.example.org:8443")]
    [InlineData("BelveVan_abcdef12345@localhost_5000 (1).exe", "http://localhost:5000")]
    [InlineData("BelveVan-abcdef12345@intranet.exe", null)]
    [InlineData("Setup.exe", null)]
    public void ScannerFileName_ReadsServer(string name, string? expected) =>
        Assert.Equal(expected, ScannerFileName.ServerFrom(name));
}
