using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    #region Enums

    /// <summary>
    /// The kinds of status an operation reports.
    /// </summary>
    public enum OperationStatusType
    {
        Queue,
        Start,
        Update,
        Progress,
        Progress2,
        End,
        DeleteBackupArchives,
        BackupHistory,
        InstanceDatabaseList,
        SimpleProgress,
        CancelIncomplete,
    }

    /// <summary>
    /// The state of an instance or database.
    /// </summary>
    [Serializable]
    public enum State
    {
        online,
    }

    #endregion

    #region OperationStatus Classes

    /// <summary>
    /// A status an operation reports to the management service.
    /// </summary>
    [Serializable]
    public abstract class OperationStatus
    {
        public Guid OperationGuid { get; set; }

        public OperationStatusCode StatusCode { get; set; }
    }

    /// <summary>
    /// The start of an operation: where it runs and what it works on.
    /// </summary>
    [Serializable]
    public class StartOperationStatus : OperationStatus
    {
        private readonly List<DatabaseFile> databaseFiles = new List<DatabaseFile>();
        private readonly List<string> stripedBackupFiles = new List<string>();
        private readonly List<string> mirroredBackupFiles = new List<string>();

        public DateTime StartTime { get; set; }
        public string ServerName { get; set; }
        public string ServerOS { get; set; }
        public int ServerNumCPUs { get; set; }
        public long ServerMemoryAmount { get; set; }
        public string InstanceName { get; set; }
        public string InstanceVersion { get; set; }
        public SecurityModel InstanceSecurityMode { get; set; }
        public State InstanceState { get; set; }
        public string DatabaseName { get; set; }
        public State DatabaseState { get; set; }
        public string DatabaseOwner { get; set; }
        public bool IsDistributionDatabase { get; set; }
        public long DatabaseSize { get; set; }
        public long BackupSize { get; set; }
        public int BackupVersion { get; set; }
        public int ThreadCount { get; set; }
        public string BackupFilename { get; set; }
        public string Script { get; set; }
        public Guid BackupSetGuid { get; set; }
        public BackupType BackupType { get; set; }
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public int BackupSetIndex { get; set; }
        public CompressionLevel CompressionLevelUsed { get; set; }
        public EncryptionType EncryptionTypeUsed { get; set; }
        public StorageDevice Storage { get; set; }
        public string StorageOptions { get; set; }
        public OperationType OperationType { get; set; }
        public string OperationUsername { get; set; }
        public OperationConfig OperationConfig { get; set; }
        public int UtcOffset { get; set; }
        public bool CrossbladeEnabled { get; set; }
        public Guid PolicyGuid { get; set; }
        public bool SuppressPolicyUpdate { get; set; }
        public IoErrorRetrySettings RetrySettings { get; set; }
        public bool IncludeLogins { get; set; }
        public bool BackupChecksum { get; set; }

        public List<DatabaseFile> DatabaseFiles { get { return databaseFiles; } }
        public List<string> StripedBackupFiles { get { return stripedBackupFiles; } }
        public List<string> MirroredBackupFiles { get { return mirroredBackupFiles; } }

        /// <summary>
        /// Gets whether the operation's database is one of SQL Server's system databases.
        /// </summary>
        public bool IsSystemDatabase()
        {
            return ArgumentHelper.AnyMatch(DatabaseName, SharedConstants.SqlServerSystemDatabases);
        }
    }

    /// <summary>
    /// An operation waiting in the backup agent's queue.
    /// </summary>
    [Serializable]
    public class QueueOperationStatus : StartOperationStatus
    {
        public DateTime QueuedTime { get; set; }
    }

    /// <summary>
    /// What a running operation learned after it started.
    /// </summary>
    [Serializable]
    public class UpdateOperationStatus : OperationStatus
    {
        private readonly List<DatabaseFile> databaseFiles = new List<DatabaseFile>();

        public Guid BackupSetGuid { get; set; }
        public int BackupSetIndex { get; set; }
        public long DatabaseSize { get; set; }
        public long BackupSize { get; set; }
        public int ThreadCount { get; set; }
        public List<DatabaseFile> DatabaseFiles { get { return databaseFiles; } }
    }

    /// <summary>
    /// How far a running operation has come, sent every reporting interval (seconds).
    /// </summary>
    [Serializable]
    public class ProgressOperationStatus : OperationStatus
    {
        public ProgressOperationStatus(int interval)
        {
            Interval = interval;
        }

        public int Interval { get; private set; }
        public long UncompressedKB { get; set; }
        public long CompressedKB { get; set; }
    }

    /// <summary>
    /// A progress report that carries only the operation.
    /// </summary>
    [Serializable]
    public class SimpleProgressOperationStatus : ProgressOperationStatus
    {
        public SimpleProgressOperationStatus(Guid operationGuid) : base(0)
        {
            OperationGuid = operationGuid;
        }
    }

    /// <summary>
    /// The end of an operation and its result.
    /// </summary>
    [Serializable]
    public class EndOperationStatus : OperationStatus
    {
        public string ServerName { get; set; }
        public string InstanceName { get; set; }
        public string DatabaseName { get; set; }
        public BackupType BackupType { get; set; }
        public OperationType OperationType { get; set; }
        public int UtcOffset { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Guid PolicyGuid { get; set; }
        public bool SuppressPolicyUpdate { get; set; }
        public string ResultText { get; set; }
        public bool DatabaseNotFound { get; set; }
        public long UncompressedKB { get; set; }
        public long CompressedKB { get; set; }
    }

    /// <summary>
    /// The archives a backup's delete rules removed, with the time each was deleted.
    /// </summary>
    [Serializable]
    public class DeleteBackupArchivesStatus : OperationStatus
    {
        private readonly Dictionary<string, DateTime> deletedArchives = new Dictionary<string, DateTime>();

        public Dictionary<string, DateTime> DeletedArchives { get { return deletedArchives; } }
    }

    /// <summary>
    /// SQL Server's history of a backup set. Start and finish dates left at SQL Server's minimum mark the history incomplete.
    /// </summary>
    [Serializable]
    public class BackupHistoryStatus : OperationStatus
    {
        public BackupHistoryStatus()
        {
            BackupStartDate = SqlDateTime.MinValue.Value;
            BackupFinishDate = SqlDateTime.MinValue.Value;
        }

        public Guid BackupSetGuid { get; set; }
        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public string Username { get; set; }
        public byte SoftwareMajorVersion { get; set; }
        public byte SoftwareMinorVersion { get; set; }
        public short UtcOffset { get; set; }
        public decimal FirstLsn { get; set; }
        public decimal LastLsn { get; set; }
        public decimal CheckpointLsn { get; set; }
        public decimal DatabaseBackupLsn { get; set; }
        public DateTime BackupStartDate { get; set; }
        public DateTime BackupFinishDate { get; set; }

        /// <summary>
        /// SQL Server's code of the backup type: D, I or L.
        /// </summary>
        public string Type { get; set; }
        public string StorageIdentifier { get; set; }
    }

    /// <summary>
    /// The databases of each instance on a server.
    /// </summary>
    [Serializable]
    public class InstanceDatabaseListStatus : OperationStatus
    {
        public InstanceDatabaseListStatus(string serverName, TimeSpan? utcOffset)
        {
            ServerName = serverName;
            UtcOffset = utcOffset;
        }

        public string ServerName { get; private set; }
        public TimeSpan? UtcOffset { get; private set; }

        /// <summary>
        /// Instance names to their database names; null where none were read.
        /// </summary>
        public Dictionary<string, List<string>> InstanceDatabaseLists { get; set; }
    }

    /// <summary>
    /// A task for the repository: a procedure run with its parameters.
    /// </summary>
    [Serializable]
    public class RepositoryTaskStatus : OperationStatus
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public RepositoryTaskStatus(string procedureName)
        {
            ProcedureName = procedureName;
        }

        public string ProcedureName { get; private set; }

        /// <summary>
        /// The procedure's parameters by name, e.g. @policy_guid.
        /// </summary>
        public Dictionary<string, object> Parameters { get { return parameters; } }

        public void PerformTask(SqlConnection connection, SqlTransaction transaction, int queryTimeout)
        {
            List<SqlParameter> values = new List<SqlParameter>();
            foreach (KeyValuePair<string, object> parameter in parameters)
                values.Add(new SqlParameter(parameter.Key, parameter.Value ?? DBNull.Value));
            SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, queryTimeout, ProcedureName, values.ToArray());
        }
    }

    /// <summary>
    /// Marks a server's unfinished operations cancelled.
    /// </summary>
    [Serializable]
    public class CancelIncompleteStatus : OperationStatus
    {
        public CancelIncompleteStatus(string serverName, string message)
        {
            ServerName = serverName;
            Message = message;
        }

        public string ServerName { get; private set; }
        public string Message { get; private set; }
    }

    /// <summary>
    /// The backup agent's request for a full backup by the database's policy.
    /// </summary>
    [Serializable]
    public class RequestBackupPolicyFullBackupStatus : OperationStatus
    {
        public RequestBackupPolicyFullBackupStatus(OperationConfig originalConfig)
        {
            OriginalConfig = originalConfig;
        }

        /// <summary>
        /// The config of the operation that found the full backup missing.
        /// </summary>
        public OperationConfig OriginalConfig { get; private set; }
    }

    #endregion

    #region SystemMetrics Class

    /// <summary>
    /// Measurements of this machine.
    /// </summary>
    public sealed class SystemMetrics
    {
        private static readonly SystemMetrics current = new SystemMetrics();

        private SystemMetrics()
        {
            OperatingSystem = new OperatingSystemMetrics();
        }

        public static SystemMetrics Current { get { return current; } }

        public OperatingSystemMetrics OperatingSystem { get; private set; }

        /// <summary>
        /// Gets this machine's offset from UTC.
        /// </summary>
        public TimeSpan? GetUtcOffset()
        {
            return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
        }
    }

    /// <summary>
    /// Measurements of the operating system.
    /// </summary>
    public sealed class OperatingSystemMetrics
    {
        /// <summary>
        /// The machine's physical memory in bytes.
        /// </summary>
        public ulong MemPhysicalTotal
        {
            get { return new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory; }
        }
    }

    #endregion
}
