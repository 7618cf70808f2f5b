using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Analysis;

/// <summary>
/// Builds the session view: a visual timeline of game launches derived from
/// FiveM executable execution records.
/// </summary>
public static class SessionBuilder
{
    public static void Build(ScanContext context)
    {
        // Launches are taken newest first, so each session keeps the time of its latest launch.
        var launches = context.Executions
            .Where(e => e.Time.HasValue && GameProfile.FiveM.IsLaunchExecutable(e.Path))
            .OrderByDescending(e => e.Time)
            .ToList();

        // Cluster launches that are within 20 minutes of each other into one session.
        var sessions = new List<GameSession>();
        foreach (var launch in launches)
        {
            // A launch within 20 minutes of any session's start, in either direction, joins the
            // first such session.
            var existing = sessions.FirstOrDefault(s => Math.Abs((s.StartedAt - launch.Time!.Value).TotalMinutes) < 20);
            if (existing is null)
            {
                sessions.Add(new GameSession { StartedAt = launch.Time!.Value, Source = launch.Source });
                // At most 50 sessions are kept; older launches after that are ignored.
                if (sessions.Count >= 50) break;
            }
            else if (!existing.Source.Contains(launch.Source))
            {
                // Sources are joined as a comma list; the substring test keeps a source from being
                // added twice.
                existing.Source += ", " + launch.Source;
            }
        }

        context.Game.Sessions = sessions;
    }
}
