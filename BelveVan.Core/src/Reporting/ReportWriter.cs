/*
 * Turns a ScanReport into three outputs: compact UTF-8 JSON bytes for upload, an indented JSON
 * file, and a standalone HTML page. The upload client signs the bytes from ToJsonBytes, so those
 * bytes are the ones that must be sent. ToHtml builds the page in one StringBuilder in a fixed
 * order: header cards, headlines, findings grouped by category, sessions, modules, integrity and a
 * closing note. Every free-text value passes through E before it reaches the markup.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using BelveVan.Shared;

namespace BelveVan.Core.Reporting;

/// <summary>Report serialization: JSON for machines, standalone HTML for humans.</summary>
public static class ReportWriter
{
    /// <summary>
    /// The report signature is computed over exactly this byte array, so the request body has to be
    /// these bytes and not a fresh serialization.
    /// </summary>
    public static byte[] ToJsonBytes(ScanReport report) =>
        JsonSerializer.SerializeToUtf8Bytes(report, ReportJson.Options);

    /// <summary>
    /// Uses the Indented option set rather than ReportJson.Options, so this file is for people to
    /// read and is not the signed upload body.
    /// </summary>
    public static void WriteJson(ScanReport report, string path) =>
        File.WriteAllText(path, JsonSerializer.Serialize(report, ReportJson.Indented));

    /// <summary>
    /// Encoding.UTF8 makes File.WriteAllText write a byte-order mark, which agrees with the page's
    /// meta charset declaration.
    /// </summary>
    public static void WriteHtml(ScanReport report, string path) =>
        File.WriteAllText(path, ToHtml(report), Encoding.UTF8);

    /// <summary>
    /// HTML-encodes text that came from the scanned machine, such as paths, titles, reasons and
    /// metadata, so it cannot inject markup; null becomes an empty string. Numbers and enum values
    /// are interpolated without it.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static string ToHtml(ScanReport r)
    {
        var sb = new StringBuilder();
        // A raw string literal holds the whole head and stylesheet. The severity names double as
        // CSS class names, and a prefers-color-scheme rule swaps the colour variables for light
        // mode.
        sb.Append("""
<!doctype html>
<html lang="en"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>BelveVan Scan Report</title>
<style>
:root{--bg:#0d1117;--panel:#161b22;--line:#30363d;--text:#e6edf3;--muted:#8b949e;--accent:#7c5cff;
--crit:#ff4d6d;--high:#ff8c42;--med:#f2c94c;--low:#56b6f7;--info:#8b949e;--ok:#3fb950}
@media (prefers-color-scheme:light){:root{--bg:#f6f8fa;--panel:#fff;--line:#d0d7de;--text:#1f2328;--muted:#59636e;--accent:#5b3fd6;--info:#6e7781}}
*{box-sizing:border-box}body{margin:0;background:var(--bg);color:var(--text);font:14px/1.5 "Segoe UI",system-ui,sans-serif}
main{max-width:1100px;margin:0 auto;padding:24px 16px}h1{font-size:22px;margin:0}h2{font-size:16px;margin:28px 0 10px}
.brand{color:var(--muted);font-size:12px;letter-spacing:.08em;text-transform:uppercase}
.grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(200px,1fr));gap:10px}
.card{background:var(--panel);border:1px solid var(--line);border-radius:8px;padding:12px 14px}
.k{color:var(--muted);font-size:12px}.v{font-weight:600;word-break:break-word}
.score{font-size:36px;font-weight:700}
.badge{display:inline-block;border-radius:999px;padding:1px 9px;font-size:11px;font-weight:700;text-transform:uppercase;border:1px solid currentColor}
.Critical{color:var(--crit)}.High{color:var(--high)}.Medium{color:var(--med)}.Low{color:var(--low)}.Info{color:var(--info)}
.f{background:var(--panel);border:1px solid var(--line);border-left:4px solid currentColor;border-radius:8px;padding:10px 14px;margin:8px 0}
.f h3{font-size:14px;margin:4px 0;color:var(--text)}.f p{margin:4px 0;color:var(--text)}
code{font:12px Consolas,monospace;word-break:break-all;color:var(--muted)}
table{width:100%;border-collapse:collapse}td,th{padding:6px 8px;border-bottom:1px solid var(--line);text-align:left;font-size:13px;vertical-align:top}
details{color:var(--muted)}.note{color:var(--muted);font-size:12px;margin-top:24px}
</style></head><body><main>
""");
        sb.Append($"""<div class="brand">BelveVan · GarreRo</div><h1>PC Check Report</h1>""");
        // The scan segment appears only when ScanId is set, which happens after an upload binds
        // the report to a session. Both times use the "u" sortable format.
        sb.Append($"""<p class="k">Report {E(r.ReportId)}{(r.ScanId is null ? "" : " · Scan " + E(r.ScanId))} · {r.StartedAt:u} → {r.FinishedAt:u}</p>""");
        sb.Append("<div class=\"grid\">");
        sb.Append($"""<div class="card"><div class="k">Risk score</div><div class="score">{r.Summary.RiskScore}</div><div class="v">{E(RiskVerdictText.Label(r.Summary.Verdict))}</div><div class="k">{E(RiskVerdictText.Explain(r.Summary.Verdict))}</div></div>""");
        // The counts come from Summary as stored and are not recounted from Findings.
        sb.Append($"""<div class="card"><div class="k">Findings</div><div class="v"><span class="Critical">{r.Summary.Critical} critical</span> · <span class="High">{r.Summary.High} high</span> · <span class="Medium">{r.Summary.Medium} medium</span> · <span class="Low">{r.Summary.Low} low</span> · {r.Summary.Info} info</div></div>""");
        sb.Append($"""<div class="card"><div class="k">System</div><div class="v">{E(r.System.OsProductName)} {E(r.System.OsBuild)}</div><div class="k">{E(r.System.MachineName)} · elevated: {(r.Integrity.Elevated ? "yes" : "no")}</div></div>""");
        // A null game path is shown as "not found". The session count here covers every session,
        // although the table further down lists only 20.
        sb.Append($"""<div class="card"><div class="k">Game</div><div class="v">GTA V: {E(r.GameInstall.GtaPath ?? "not found")}</div><div class="k">FiveM: {E(r.GameInstall.FiveMPath ?? "not found")} · {r.GameInstall.Sessions.Count} sessions</div></div>""");
        sb.Append("</div>");

        if (r.Summary.Headlines.Count > 0)
        {
            sb.Append("<h2>Headlines</h2><ul>");
            foreach (var h in r.Summary.Headlines) sb.Append($"<li>{E(h)}</li>");
            sb.Append("</ul>");
        }

        sb.Append("<h2>Findings</h2>");
        // The Findings heading is always written, and an empty list gets an explicit line instead
        // of an empty section.
        if (r.Findings.Count == 0) sb.Append("<p class=\"k\">No findings.</p>");
        // Correlation findings are listed first. OrderBy is stable, so the other categories keep their
        // first-seen order, as do findings within a group.
        foreach (var cat in r.Findings.GroupBy(f => f.Category).OrderBy(g => g.Key == FindingCategory.Correlation ? 0 : 1))
        {
            sb.Append($"<h2>{E(cat.Key.ToString())}</h2>");
            foreach (var f in cat)
            {
                // The severity enum name serves as both the badge text and the CSS class, so the
                // left border takes the matching colour through currentColor. A name with no
                // matching rule keeps the inherited text colour.
                sb.Append($"<div class=\"f {f.Severity}\"><span class=\"badge {f.Severity}\">{f.Severity}</span> " +
                          $"<span class=\"k\">confidence {f.Confidence}% · {E(f.Kind.ToString())} · {E(f.Module)}{(f.Timestamp is null ? "" : $" · {f.Timestamp:u}")}</span>");
                sb.Append($"<h3>{E(f.Title)}</h3><p>{E(f.Reason)}</p>");
                if (f.ArtifactPath is not null) sb.Append($"<code>{E(f.ArtifactPath)}</code><br>");
                if (f.Sha256 is not null) sb.Append($"<code>SHA-256 {E(f.Sha256)}</code>");
                // Metadata sits in a collapsed details block and is skipped entirely when empty,
                // so findings without extra data stay compact.
                if (f.Metadata.Count > 0)
                {
                    sb.Append("<details><summary>Details</summary><table>");
                    foreach (var (k, v) in f.Metadata) sb.Append($"<tr><td>{E(k)}</td><td><code>{E(v)}</code></td></tr>");
                    sb.Append("</table></details>");
                }
                sb.Append("</div>");
            }
        }

        sb.Append("<h2>FiveM / GTA sessions</h2><table><tr><th>Started (UTC)</th><th>Sources</th></tr>");
        // Take(20) caps the table at the first 20 sessions in list order, so a long history cannot
        // bloat the page.
        foreach (var s in r.GameInstall.Sessions.Take(20))
            sb.Append($"<tr><td>{s.StartedAt:u}</td><td>{E(s.Source)}</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>Modules</h2><table><tr><th>Module</th><th>Status</th><th>Items</th><th>Findings</th><th>Time</th><th>Notes</th></tr>");
        foreach (var m in r.Modules)
            sb.Append($"<tr><td>{E(m.Module)}</td><td>{m.Status}</td><td>{m.ItemsExamined}</td><td>{m.FindingCount}</td><td>{m.DurationMs} ms</td><td>{E(m.Message)}</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>Scan integrity</h2><table>");
        sb.Append($"<tr><td>Scanner version</td><td>{E(r.Integrity.ScannerVersion)}</td></tr>");
        // A false DefinitionsSignatureValid is shown as "NOT verified" in capitals so it stands
        // out to the reviewer.
        sb.Append($"<tr><td>Definitions</td><td>{E(r.Integrity.DefinitionsVersion)} · signature {(r.Integrity.DefinitionsSignatureValid ? "valid" : "NOT verified")}</td></tr>");
        sb.Append($"<tr><td>Definitions SHA-256</td><td><code>{E(r.Integrity.DefinitionsSha256)}</code></td></tr>");
        sb.Append($"<tr><td>Scanner SHA-256</td><td><code>{E(r.Integrity.ScannerSha256)}</code></td></tr>");
        // Each integrity warning gets its own row, and none is added when the list is empty.
        foreach (var w in r.Integrity.Warnings) sb.Append($"<tr><td>Warning</td><td>{E(w)}</td></tr>");
        sb.Append("</table>");

        // The disclaimer is fixed text added to every report, whatever its findings.
        sb.Append("""<p class="note">Findings are evidence for human review, not automatic proof of cheating. Weak signals such as file names can be coincidental; missing or cleared records are a reason to investigate. BelveVan is a user-mode forensic checker and cannot see every possible cheat.</p>""");
        sb.Append("</main></body></html>");
        return sb.ToString();
    }
}
