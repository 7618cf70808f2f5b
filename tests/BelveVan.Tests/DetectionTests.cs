/*
 * Exercises DetectionDatabase in three ways: loading definitions from a file or from bytes with a
 * detached ECDSA signature, compiling YARA rules, and matching indicators. Matching covers file
 * names, paths, hashes, product names, content strings, domains, game-file rules and analysis
 * tools. Definitions are written inline as JSON through Db. Signatures are made with a PEM key
 * that is found by walking up from the test binaries to the folder holding BelveVan.sln. Each test
 * builds its own database, and the only files written go to a temp folder that is deleted
 * afterwards.
 */
using System.Security.Cryptography;
using System.Text;
using BelveVan.Core.Detection;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Xunit;

namespace BelveVan.Tests;

public class DetectionTests
{
    /// <summary>
    /// Climbs parent folders from the test output folder until one contains BelveVan.sln, so the
    /// tests must run from somewhere below the solution folder.
    /// </summary>
    static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "BelveVan.sln"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>Signs as the stand-in definitions-signing service does: base64 of the P1363 ECDSA signature.</summary>
    static string Sign(byte[] data)
    {
        using var key = ECDsa.Create();
        // Load and FromBytes accept signatures from this key (asserted below), which ties this
        // private key to the public key the database verifies against.
        key.ImportFromPem(File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "definitions-signing-key.pem")));
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));
    }

    /// <summary>
    /// Wraps the given indicator objects in a definitions document with version "1". Extra is
    /// spliced in after the indicators array, so it must begin with a comma. No signature is
    /// passed.
    /// </summary>
    static DetectionDatabase Db(string indicators, string extra = "") => DetectionDatabase.FromBytes(
        Encoding.UTF8.GetBytes($$"""{"version": "1", "indicators": [{{indicators}}]{{extra}}}"""), null, "test");

    [Fact]
    public void Load_VerifiesSignatureOverExactBytes_AndCompilesYara()
    {
        // Two YARA rules are given. The hex string with a [2-4] jump is expected to land in
        // YaraSkipped with a "Jumps:" prefix, while Good still compiles, so one rejected rule does
        // not drop the others.
        var json = Encoding.UTF8.GetBytes("""
            {"version": "7", "indicators": [{"id": "a", "name": "A", "severity": "Critical"}],
             "yaraRules": ["rule Good { strings: $a = \"cheatcore\" condition: $a }\nrule Jumps { strings: $h = { 4D [2-4] 5A } condition: $h }"]}
            """);
        var dir = Directory.CreateTempSubdirectory("belvevan-test-");
        try
        {
            var path = Path.Combine(dir.FullName, "definitions.json");
            File.WriteAllBytes(path, json);
            // The signature is stored as base64 text in a file named after the definitions plus
            // ".sig", which Load reads.
            File.WriteAllText(path + ".sig", Sign(json));

            var db = DetectionDatabase.Load(path);
            Assert.True(db.SignatureValid);
            Assert.Equal((path, "7", Severity.Critical), (db.Source, db.Definitions.Version, db.Definitions.Indicators[0].Severity));
            // Sha256 is the lowercase hex digest of the exact file bytes.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(json)), db.Sha256);
            Assert.Equal("Good", Assert.Single(db.Yara).Name);
            Assert.StartsWith("Jumps:", Assert.Single(db.YaraSkipped));

            File.Delete(path + ".sig");
            // Without the .sig file Load still returns a usable database, only marked as unsigned.
            Assert.False(DetectionDatabase.Load(path).SignatureValid);

            var signature = Convert.FromBase64String(Sign(json));
            Assert.True(DetectionDatabase.FromBytes(json, signature, "server").SignatureValid);
            // Swapping one byte for another that still parses must break verification, showing the
            // signature covers the raw bytes rather than the parsed content.
            json[Array.IndexOf(json, (byte)'7')] = (byte)'8'; // the version, still valid JSON
            Assert.False(DetectionDatabase.FromBytes(json, signature, "server").SignatureValid);
        }
        finally { dir.Delete(true); }

        // Null selects the bundled definitions, which must carry a valid signature.
        var bundled = DetectionDatabase.Load(null);
        Assert.Equal(("bundled", true), (bundled.Source, bundled.SignatureValid));
    }

    [Fact]
    public void MatchName_Hash_Product_AndCustomSignatures()
    {
        var db = Db("""
            {"id": "a", "name": "Alpha", "fileNames": ["alpha.exe"], "namePatterns": ["alpha_*.dll"],
             "pathPatterns": ["*\\AlphaLoader\\*"], "productNames": ["Alpha Loader"],
             "sha256": ["aa11"], "sha1": ["bb22"]}
            """);

        // Matching ignores case, and the matched value is the file name as it appears in the
        // scanned path.
        Assert.Equal(("file name", "ALPHA.exe"), Of(db.MatchName(@"C:\Users\x\Downloads\ALPHA.exe")));
        Assert.Equal(("name pattern", "Alpha_v2.dll"), Of(db.MatchName(@"D:\x\Alpha_v2.dll")));
        Assert.Equal(("path pattern", @"D:\alphaloader\run.bin"), Of(db.MatchName(@"D:\alphaloader\run.bin")));
        // A folder whose name only begins with AlphaLoader does not satisfy *\AlphaLoader\*.
        Assert.Null(db.MatchName(@"D:\AlphaLoaderX\run.bin"));
        Assert.Equal("a", db.MatchHash("AA11")?.Id);
        Assert.Equal("a", db.MatchSha1("bb22")?.Id);
        Assert.Null(db.MatchHash(null));
        // MatchProduct takes several strings and passes over null and empty ones. A partial
        // product name such as "Alpha" does not match.
        Assert.Equal(("product name", "alpha loader"), Of(db.MatchProduct(null, "", "alpha loader")));
        Assert.Null(db.MatchProduct("Alpha"));

        // The custom signature then matches by its hash and by its NamePattern, and its Note
        // surfaces as the indicator's Notes.
        var added = db.AddCustomSignatures([
            new CustomSignature("c1", "Custom", "cc33", Severity.High, "server") { NamePattern = "evil_*.exe", Note = "from the community" },
        ]);
        Assert.Equal(1, added);
        Assert.Equal("c1", db.MatchHash("cc33")?.Id);
        var byName = db.MatchName(@"C:\evil_9.exe")!;
        Assert.Equal(("c1", Severity.High, "from the community"), (byName.Indicator.Id, byName.Indicator.Severity, byName.Indicator.Notes));
    }

    [Fact]
    public void MatchContent_Domain_GameFile_AndAnalysisTool()
    {
        var db = Db("""
            {"id": "a", "name": "Alpha", "contentStrings": ["one", "two", "three"], "minContentMatches": 2, "domains": ["alpha.gg"]},
            {"id": "b", "name": "Beta", "contentStrings": ["one"], "minContentMatches": 1}
            """, """
            , "gameFileRules": [{"id": "g1", "pattern": "*.asi", "location": "GtaRoot"}],
              "analysisTools": ["x64dbg.exe", "cheatengine"]
            """);

        // With only "one" present, Beta (minimum 1) matches and Alpha (minimum 2) does not.
        Assert.Equal(("b", "one"), (db.MatchContent(["one"])!.Indicator.Id, db.MatchContent(["one"])!.MatchedValue));
        // "three" and "one" give Alpha its two required hits, and the result names Alpha even
        // though Beta also matches "one". The hits come back joined by ", " as one, three.
        var content = db.MatchContent(new HashSet<string> { "three", "one", "zzz" })!;
        Assert.Equal(("a", "content strings"), (content.Indicator.Id, content.MatchedOn));
        Assert.Equal(["one", "three"], content.MatchedValue!.Split(", "));
        Assert.Null(db.MatchContent(["zzz"]));

        // Case and a trailing dot are ignored, a subdomain matches its listed domain, and the
        // matched value is the normalized host.
        Assert.Equal(("website", "cdn.alpha.gg"), Of(db.MatchDomain("cdn.Alpha.gg.")));
        Assert.Equal("a", db.MatchDomain("alpha.gg")?.Indicator.Id);
        // notalpha.gg ends with the same characters as alpha.gg but is not a subdomain of it, so
        // it must not match.
        Assert.Null(db.MatchDomain("notalpha.gg"));
        Assert.Null(db.MatchDomain(null));

        // Game-file rules need both the location and the case-insensitive pattern to fit.
        // Otherwise the result is empty, not null.
        Assert.Equal("g1", Assert.Single(db.MatchGameFile("GtaRoot", "dinput8.ASI")).Id);
        Assert.Empty(db.MatchGameFile("FiveM", "dinput8.asi"));
        Assert.Empty(db.MatchGameFile("GtaRoot", "dinput8.dll"));

        // "X64DBG" matches the listed x64dbg.exe and "cheatengine.exe" matches cheatengine, so
        // both case and a .exe suffix are ignored.
        Assert.True(db.IsAnalysisTool("X64DBG"));
        Assert.True(db.IsAnalysisTool("cheatengine.exe"));
        Assert.False(db.IsAnalysisTool("notepad.exe"));
    }

    /// <summary>
    /// Reduces a match to (MatchedOn, MatchedValue) for tuple asserts. A null match throws here
    /// instead of failing with an assert message.
    /// </summary>
    static (string, string?) Of(IndicatorMatch? m) => (m!.MatchedOn, m.MatchedValue);
}
