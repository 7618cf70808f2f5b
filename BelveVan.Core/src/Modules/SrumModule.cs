/*
 * Gathers execution evidence from the SRUM database by copying its folder to a temporary directory
 * and reading the copy with ESENT. If the live copy cannot be read, the first system snapshot is
 * tried instead. Read first maps application ids to paths. It then folds app-usage and
 * network-usage rows dated at or after the scan cutoff into one AppUsage per id. Each AppUsage
 * becomes an ExecutionRecord plus an artifact match, and the temporary folder is deleted in the
 * finally block whether reading succeeds or fails.
 */
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Microsoft.Isam.Esent.Interop;

namespace BelveVan.Core.Modules;

/// <summary>
/// The System Resource Usage Monitor database. Windows itself records, every hour, every
/// executable that ran and how much network it used. It is the closest thing this product has
/// to execution history that nobody cheated with: Prefetch rotates, the registry MRUs are
/// clearable, and SRUM was not cheating material because almost nobody knows it exists.
///
/// SRUDB.dat is an ESE database in the SYSTEM profile, locked exclusively while the service
/// runs, so it is read from a snapshot of the whole folder. The .log, .chk and .jrs files are
/// copied along with it so that the logs can be replayed when the database cannot be read as is.
/// </summary>
public sealed class SrumModule : IScanModule
{
    public string Name => "SRUM";
    public string Description => "Reading SRUM resource-usage history (programs that ran in the last 30 days)";
    public bool RequiresElevation => true;

    /// <summary>
    /// This path also drives the snapshot fallback, where its folder minus the drive root is
    /// appended to the snapshot device.
    /// </summary>
    private static readonly string SrumPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System), "sru", "SRUDB.dat");

    const string AppUsageTable = "{D10CA2FE-6FCF-4F6D-848E-B2E99266FA89}";
    const string NetworkUsageTable = "{973F5D5C-1D90-4944-BE8E-24B94231A174}";
    /// <summary>
    /// Only the app-usage loop in Read checks this cap; reaching it marks the run partial and ends
    /// that loop.
    /// </summary>
    const int MaxRows = 3_000_000;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        if (context.Options.ScanType == "Quick")
        {
            run.Note("Skipped in Quick scans (copying and reading the SRUM database takes several seconds).");
            return Task.CompletedTask;
        }
        if (!File.Exists(SrumPath)) { run.Partial("SRUDB.dat not found."); return Task.CompletedTask; }

        // A fresh 12-hex-character suffix per run keeps separate runs from sharing or deleting
        // each other's copies.
        var work = Path.Combine(Path.GetTempPath(), "belvevan-srum-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(work);
        try
        {
            Dictionary<int, AppUsage>? usage = null;
            string? error = null;

            var live = Path.Combine(work, "live");
            // TryRead runs only if SRUDB.dat itself was copied; otherwise error keeps the copy
            // failure message.
            if (CopyFolder(Path.GetDirectoryName(SrumPath)!, live, out error))
                usage = TryRead(Path.Combine(live, "SRUDB.dat"), live, context.CutoffUtc, run, ct, ref error);

            if (usage is null)
            {
                // The same copy out of a restore point.
                foreach (var snap in ShadowCopyModule.SystemSnapshots(run).Take(1))
                {
                    var frozen = Path.Combine(work, "shadow");
                    // With a sru folder of C:\Windows\System32\sru, [3..] drops "C:\" and leaves
                    // Windows\System32\sru, which is joined to the device with one backslash; this
                    // assumes a three-character drive root.
                    if (CopyFolder(snap.Device.TrimEnd('\\') + "\\"
                                   + Path.GetDirectoryName(SrumPath)![3..], frozen, out var shadowErr))
                        usage = TryRead(Path.Combine(frozen, "SRUDB.dat"), frozen, context.CutoffUtc, run, ct, ref shadowErr);
                    if (usage is not null)
                    {
                        run.Note($"SRUM was read from the restore point of {snap.Created:u}; "
                                 + "programs run after it are not in it.");
                        break;
                    }
                    // The snapshot reason is appended to the live-copy reason, so the partial
                    // message reports both attempts.
                    error += " Restore point copy: " + shadowErr;
                }
            }

            if (usage is null) { run.Partial("SRUM could not be read: " + error); return Task.CompletedTask; }

            foreach (var app in usage.Values)
            {
                // Last is used as the execution time, so a program seen across several hours is
                // recorded once, at its latest row.
                context.Executions.Add(new ExecutionRecord(app.Path, app.Last, "SRUM"));
                var values = new Dictionary<string, string>
                {
                    ["firstSeen"] = app.First.ToString("u"),
                    ["lastSeen"] = app.Last.ToString("u"),
                    ["hourlyRecords"] = app.Records.ToString(),
                };
                // Integer division drops partial kilobytes: 1,536 bytes sent shows as 1 KB, and
                // anything under 1,024 bytes shows as 0 KB.
                if (app.BytesSent + app.BytesReceived > 0)
                    values["network"] = $"{app.BytesSent / 1024:N0} KB sent, {app.BytesReceived / 1024:N0} KB received";
                context.MatchArtifact(run, app.Path, "SRUM", EvidenceKind.Execution, app.Last, values);
            }
        }
        finally { ForensicUtil.DeleteTemp(work); }
        return Task.CompletedTask;
    }

    // ----------------------------------------------------------------- snapshot

    private static bool CopyFolder(string source, string destination, out string? error)
    {
        // Only SRUDB.dat and its .log, .chk and .jrs companions are copied. A companion that fails
        // to copy is skipped. A failure on SRUDB.dat is rethrown to the outer catch, so true means
        // the database copy exists.
        error = null;
        try
        {
            Directory.CreateDirectory(destination);
            foreach (var file in Directory.EnumerateFiles(source))
            {
                var name = Path.GetFileName(file);
                if (!name.Equals("SRUDB.dat", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".chk", StringComparison.OrdinalIgnoreCase)
                    && !name.EndsWith(".jrs", StringComparison.OrdinalIgnoreCase))
                    continue;
                try { ForensicUtil.CopyShared(file, Path.Combine(destination, name)); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    if (name.Equals("SRUDB.dat", StringComparison.OrdinalIgnoreCase)) throw;
                }
            }
            if (File.Exists(Path.Combine(destination, "SRUDB.dat"))) return true;
            error = "SRUDB.dat could not be copied.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { error = ex.Message; }
        return false;
    }

    /// <summary>
    /// Tries a read-only attach without recovery first. On any ESENT error it retries with log
    /// replay. If that also fails, both error codes go into error and null is returned. Other
    /// exceptions, including cancellation, propagate.
    /// </summary>
    private static Dictionary<int, AppUsage>? TryRead(string database, string workDir, DateTimeOffset cutoff,
        ModuleRun run, CancellationToken ct, ref string? error)
    {
        try { return Read(database, workDir, cutoff, run, ct, false); }
        catch (EsentErrorException dirtyError)
        {
            try { return Read(database, workDir, cutoff, run, ct, true); }
            catch (EsentErrorException cleanError)
            {
                error = $"{dirtyError.Error}, after log replay {cleanError.Error}.";
                return null;
            }
        }
    }

    /// <summary>Reads SRUDB.dat. With <paramref name="recover"/> set, the logs in the folder
    /// are replayed as well.</summary>
    public static Dictionary<int, AppUsage> Read(string database, string workDir,
        DateTimeOffset cutoff, ModuleRun run, CancellationToken ct, bool recover = false)
    {
        // The page size is taken from the file and set before the instance is created, because
        // ESENT cannot attach a database whose page size differs from the configured one.
        Api.JetGetDatabaseFileInfo(database, out int pageSize, JET_DbInfo.PageSize);
        SystemParameters.DatabasePageSize = pageSize;

        // Each call gets its own instance name, so the retry in TryRead does not collide with the
        // instance from the first attempt.
        using var instance = new Instance("belvevan-srum-" + Guid.NewGuid().ToString("N")[..8]);
        instance.Parameters.NoInformationEvent = true;
        instance.Parameters.CreatePathIfNotExist = true;
        // Checkpoint, log and temporary files all live in the work folder, so the engine touches
        // nothing beside the copy.
        instance.Parameters.SystemDirectory = workDir + "\\";
        instance.Parameters.LogFileDirectory = workDir + "\\";
        instance.Parameters.TempDirectory = workDir + "\\";
        if (recover)
        {
            instance.Parameters.Recovery = true;
            // The base name must match the prefix of the copied log and checkpoint files for
            // replay to find them. The alternate recovery directory makes replay look for the
            // database in the work folder.
            instance.Parameters.BaseName = "SRU";
            instance.Parameters.AlternateDatabaseRecoveryDirectory = workDir + "\\";
        }
        else instance.Parameters.Recovery = false;
        instance.Init();
        using var session = new Session(instance);
        // Replay writes into the database, so the recovery attach is writable; it only ever
        // modifies the temporary copy.
        Api.JetAttachDatabase(session, database,
            recover ? AttachDatabaseGrbit.None : AttachDatabaseGrbit.ReadOnly);
        Api.JetOpenDatabase(session, database, null, out var db, OpenDatabaseGrbit.ReadOnly);

        // The id map is read first; usage rows whose AppId has no mapped path are dropped by
        // Accept.
        var names = ReadIdMap(session, db);
        var usage = new Dictionary<int, AppUsage>();
        int examined = 0;

        foreach (var row in Rows(session, db, AppUsageTable, "AppId", "TimeStamp", null, null))
        {
            if (++examined > MaxRows) { run.Partial($"Stopped after {MaxRows:N0} SRUM rows."); break; }
            // The mask is zero on every multiple of 4,096, which checks cancellation without
            // paying for it on each row.
            if ((examined & 0xFFF) == 0) ct.ThrowIfCancellationRequested();
            run.Examined();
            var app = Accept(row.AppId, row.Time, cutoff, names, usage);
            if (app is not null) app.Records++;
        }
        // Network rows add bytes and can widen First/Last, but never Records. An id seen only here
        // gets an entry with Records = 0.
        foreach (var row in Rows(session, db, NetworkUsageTable, "AppId", "TimeStamp", "BytesSent", "BytesRecvd"))
        {
            // The count continues from the first loop, so this check still fires every 4,096 rows
            // overall.
            if (++examined % 0x1000 == 0) ct.ThrowIfCancellationRequested();
            var app = Accept(row.AppId, row.Time, cutoff, names, usage);
            if (app is null) continue;
            app.BytesSent += row.BytesSent;
            app.BytesReceived += row.BytesReceived;
        }

        return usage;
    }

    private static AppUsage? Accept(int appId, DateTimeOffset time, DateTimeOffset cutoff,
        Dictionary<int, string> names, Dictionary<int, AppUsage> usage)
    {
        // Rows are filtered by cutoff first, then by known id. First starts at MaxValue and Last
        // at MinValue, so the first accepted row sets both. Rows at 10:00 and then 08:00 give
        // First 08:00 and Last 10:00.
        if (time < cutoff) return null;
        if (!names.TryGetValue(appId, out var path)) return null;
        if (!usage.TryGetValue(appId, out var entry)) usage[appId] = entry = new AppUsage { Path = path };
        if (time < entry.First) entry.First = time;
        if (time > entry.Last) entry.Last = time;
        return entry;
    }

    /// <summary>
    /// Builds an id-to-path map from the id-map table. Rows with the same IdIndex overwrite earlier
    /// ones, and a table with no rows gives an empty map.
    /// </summary>
    private static Dictionary<int, string> ReadIdMap(Session session, JET_DBID db)
    {
        var map = new Dictionary<int, string>();
        using var table = new Table(session, db, "SruDbIdMapTable", OpenTableGrbit.ReadOnly);
        var cols = Api.GetColumnDictionary(session, table);
        if (!Api.TryMoveFirst(session, table)) return map;
        do
        {
            // A continue inside do/while jumps to the while condition, so skipped rows still
            // advance the cursor.
            if (Api.RetrieveColumnAsByte(session, table, cols["IdType"]) != 0) continue; // 0 = application id
            var id = Api.RetrieveColumnAsInt32(session, table, cols["IdIndex"]);
            if (id is null) continue;
            var blob = Api.RetrieveColumn(session, table, cols["IdBlob"]);
            if (blob is null || blob.Length < 4) continue;
            // The blob is decoded as UTF-16 with trailing NULs trimmed. Blobs shorter than 4
            // bytes, and text that ends up empty, are skipped.
            var text = System.Text.Encoding.Unicode.GetString(blob).TrimEnd('\0');
            if (text.Length > 0) map[id.Value] = PathUtil.NormalizeDevicePath(text);
        } while (Api.TryMoveNext(session, table));
        return map;
    }

    private readonly record struct UsageRow(int AppId, DateTimeOffset Time, long BytesSent, long BytesReceived);

    /// <summary>
    /// Lazy iterator that opens the table on first enumeration. A missing table, or a missing id or
    /// time column, yields no rows. Breaking out of the caller's foreach disposes the table through
    /// the using.
    /// </summary>
    private static IEnumerable<UsageRow> Rows(Session session, JET_DBID db, string tableName,
        string appCol, string timeCol, string? sentCol, string? receivedCol)
    {
        Table? table;
        // A yield cannot sit inside a try that has a catch, so the table is opened here and
        // wrapped in using afterwards.
        try { table = new Table(session, db, tableName, OpenTableGrbit.ReadOnly); }
        catch (EsentObjectNotFoundException) { yield break; }

        using (table)
        {
            var cols = Api.GetColumnDictionary(session, table);
            if (!cols.TryGetValue(appCol, out var app) || !cols.TryGetValue(timeCol, out var time))
                yield break;
            // Byte columns are optional; when a column is absent or not requested, and for null
            // cells, the value is 0.
            JET_COLUMNID? sent = sentCol is not null && cols.TryGetValue(sentCol, out var sentId) ? sentId : null;
            JET_COLUMNID? received = receivedCol is not null && cols.TryGetValue(receivedCol, out var receivedId) ? receivedId : null;
            if (!Api.TryMoveFirst(session, table)) yield break;
            do
            {
                var appId = Api.RetrieveColumnAsInt32(session, table, app);
                if (appId is null) continue;
                var dt = Api.RetrieveColumnAsDateTime(session, table, time);
                if (dt is null) continue;
                // The stored time is marked as UTC without conversion, so the cutoff comparison
                // and the "u" formatting treat it as UTC.
                yield return new UsageRow(appId.Value,
                    new DateTimeOffset(DateTime.SpecifyKind(dt.Value, DateTimeKind.Utc)),
                    sent is { } sentColumn ? Api.RetrieveColumnAsInt64(session, table, sentColumn) ?? 0 : 0,
                    received is { } receivedColumn ? Api.RetrieveColumnAsInt64(session, table, receivedColumn) ?? 0 : 0);
            } while (Api.TryMoveNext(session, table));
        }
    }

    public sealed class AppUsage
    {
        public string Path { get; init; } = "";
        public DateTimeOffset First { get; set; } = DateTimeOffset.MaxValue;
        public DateTimeOffset Last { get; set; } = DateTimeOffset.MinValue;
        public int Records { get; set; }
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
    }
}
