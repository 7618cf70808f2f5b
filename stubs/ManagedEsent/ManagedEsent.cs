// Stand-in for the ManagedEsent package (Microsoft.Isam.Esent.Interop), which the package
// registry does not serve. It declares only the types and members SrumModule calls. ESE, the
// Windows database engine, is not rebuilt here: every engine entry point throws
// EsentErrorException, as the engine does when it cannot open a database, so callers take their
// own failure path.

namespace Microsoft.Isam.Esent.Interop;

/// <summary>ESE error codes (the ones this stand-in raises).</summary>
public enum JET_err
{
    FeatureNotAvailable = -1001,
    ObjectNotFound = -1305,
}

public enum JET_DbInfo { PageSize = 17 }

public enum AttachDatabaseGrbit { None = 0, ReadOnly = 0x1 }

public enum OpenDatabaseGrbit { ReadOnly = 0x1 }

public enum OpenTableGrbit { ReadOnly = 0x4 }

public struct JET_SESID { }

public struct JET_DBID { }

public struct JET_TABLEID { }

public struct JET_COLUMNID { }

/// <summary>An ESE call that failed, with the engine's error code.</summary>
public class EsentErrorException(string message, JET_err error) : Exception(message)
{
    public JET_err Error { get; } = error;
}

public sealed class EsentObjectNotFoundException()
    : EsentErrorException("The object was not found.", JET_err.ObjectNotFound);

public static class SystemParameters
{
    public static int DatabasePageSize { get; set; }
}

public sealed class InstanceParameters
{
    public bool NoInformationEvent { get; set; }
    public bool CreatePathIfNotExist { get; set; }
    public string? SystemDirectory { get; set; }
    public string? LogFileDirectory { get; set; }
    public string? TempDirectory { get; set; }
    public bool Recovery { get; set; }
    public string? BaseName { get; set; }
    public string? AlternateDatabaseRecoveryDirectory { get; set; }
}

public sealed class Instance : IDisposable
{
    public Instance(string name) { }

    public InstanceParameters Parameters { get; } = new();

    /// <summary>
    /// Throws EsentErrorException with FeatureNotAvailable where ManagedEsent's Instance.Init
    /// starts the engine; the constructor here ignores name and Dispose does nothing.
    /// </summary>
    public void Init() => throw Api.NoEngine();

    public void Dispose() { }
}

public sealed class Session : IDisposable
{
    /// <summary>
    /// Throws where ManagedEsent's Session constructor begins an ESE session.
    /// </summary>
    public Session(Instance instance) => throw Api.NoEngine();

    public static implicit operator JET_SESID(Session session) => default;

    public void Dispose() { }
}

public sealed class Table : IDisposable
{
    public Table(JET_SESID session, JET_DBID database, string name, OpenTableGrbit grbit) => throw Api.NoEngine();

    public static implicit operator JET_TABLEID(Table table) => default;

    public void Dispose() { }
}

public static class Api
{
    internal static EsentErrorException NoEngine() => new(
        "The ESE engine is not available: ManagedEsent is replaced by a stand-in in this build.",
        JET_err.FeatureNotAvailable);

    /// <summary>
    /// Each public Api member here throws instead of calling into the ESE engine as ManagedEsent's
    /// Api does, so no database file is read.
    /// </summary>
    public static void JetGetDatabaseFileInfo(string databaseName, out int value, JET_DbInfo infoLevel) => throw NoEngine();

    public static void JetAttachDatabase(JET_SESID sesid, string database, AttachDatabaseGrbit grbit) => throw NoEngine();

    public static void JetOpenDatabase(JET_SESID sesid, string database, string? connect, out JET_DBID dbid,
        OpenDatabaseGrbit grbit) => throw NoEngine();

    public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(JET_SESID sesid, JET_TABLEID tableid) => throw NoEngine();

    public static bool TryMoveFirst(JET_SESID sesid, JET_TABLEID tableid) => throw NoEngine();

    public static bool TryMoveNext(JET_SESID sesid, JET_TABLEID tableid) => throw NoEngine();

    public static byte? RetrieveColumnAsByte(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw NoEngine();

    public static int? RetrieveColumnAsInt32(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw NoEngine();

    public static long? RetrieveColumnAsInt64(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw NoEngine();

    public static DateTime? RetrieveColumnAsDateTime(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw NoEngine();

    public static byte[]? RetrieveColumn(JET_SESID sesid, JET_TABLEID tableid, JET_COLUMNID columnid) => throw NoEngine();
}
