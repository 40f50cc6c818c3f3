/*
 * Holds the settings of backup engine operations. An abstract base keeps the server, credentials,
 * encryption, storage options and file lists, and each subclass reports its own operation type
 * through an override: backup, restore, verify or instant restore. The backup settings turn age
 * text such as 7Weeks into a number and a timeframe for the delete rules. IoErrorRetrySettings
 * packs its three retry numbers into one long, and its equality and hash both work on that packed
 * value. Each collection is a readonly field created with its object, so callers fill it in place
 * instead of assigning a new one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    #region OperationConfig Class

    /// <summary>
    /// The settings of one operation of the backup engine.
    /// </summary>
    [Serializable]
    public abstract class OperationConfig
    {
        /// <summary>
        /// The getters below hand out these same instances, so a caller's changes go straight into
        /// the config.
        /// </summary>
        private readonly Hashtable storageConfigOptions = new Hashtable();
        private readonly List<string> stripedBackupFiles = new List<string>();
        private readonly List<DatabaseFile> databaseFiles = new List<DatabaseFile>();
        private readonly List<string> mailTo = new List<string>();

        protected OperationConfig()
        {
            // Both flags are on unless a caller turns them off; the retry settings share the
            // static Default instance, whose numbers have only private setters.
            SendStatus = true;
            CrossBladeEnabled = true;
            IoRetrySettings = IoErrorRetrySettings.Default;
        }

        public abstract OperationType OperationType { get; }

        public BackupType BackupType { get; set; }
        public string DatabaseName { get; set; }
        public string BackupFilename { get; set; }
        public StorageDevice StorageType { get; set; }
        public StorageDeviceProvider StorageProvider { get; set; }
        public string BackupServer { get; set; }
        public string SqlServerInstanceName { get; set; }
        public SecurityModel SecurityModel { get; set; }
        public string SqlServerUsername { get; set; }
        public string SqlServerPassword { get; set; }
        public bool? SqlServerCaseSensitive { get; set; }
        public string WindowsUsername { get; set; }
        public string WindowsPassword { get; set; }
        public string EncryptionPrivateKey { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public bool InternalFipsEncryptionRequired { get; set; }
        public bool IncludeLogins { get; set; }
        public RecoveryMode RecoveryMode { get; set; }
        public bool SqlChecksum { get; set; }
        public bool SqlContinueAfterError { get; set; }
        public bool SqlReadWriteFilegroups { get; set; }
        public Guid PolicyGuid { get; set; }
        public bool CrossBladeEnabled { get; set; }
        public IoErrorRetrySettings IoRetrySettings { get; set; }
        public bool IsLogShippingOperation { get; set; }
        public bool IsRestorePolicyOperation { get; set; }
        public bool SendStatus { get; set; }
        public string UndoFilename { get; set; }
        public string VDBFile { get; set; }

        /// <summary>
        /// The storage options, keyed by <see cref="TSMOption"/>.
        /// </summary>
        public Hashtable StorageConfigOptions { get { return storageConfigOptions; } }
        public List<string> StripedBackupFiles { get { return stripedBackupFiles; } }
        public List<DatabaseFile> DatabaseFiles { get { return databaseFiles; } }
        public List<string> MailTo { get { return mailTo; } }

        /// <summary>
        /// Gets the server and instance, as server\instance or the server alone.
        /// </summary>
        public string CompleteServerInstanceName
        {
            get
            {
                // A null or empty instance name gives the server alone; "srv" and "INST" give
                // "srv\INST".
                return string.IsNullOrEmpty(SqlServerInstanceName) ? BackupServer : BackupServer + "\\" + SqlServerInstanceName;
            }
        }

        /// <summary>
        /// Gets the storage options as name=value pairs, passwords left out.
        /// </summary>
        public string StorageConfigOptionsString
        {
            get
            {
                StringBuilder text = new StringBuilder();
                // Hashtable order is not fixed, so the pairs may come out in any order. A ";" goes
                // before every pair except the first, giving e.g. "ClientNode=n1;Filespace=fs",
                // and the owner password is skipped.
                foreach (DictionaryEntry entry in storageConfigOptions)
                    if (!TSMOption.ClientOwnerPassword.Equals(entry.Key))
                        text.AppendFormat("{0}{1}={2}", text.Length > 0 ? ";" : "", entry.Key, entry.Value);
                return text.ToString();
            }
        }

        /// <summary>
        /// Gets the encryption type that a policy of the given version can run: where FIPS is
        /// required and the version supports it, every algorithm becomes the FIPS-validated AES of its strength.
        /// </summary>
        public static EncryptionType GetCompatibleEncryptionType(EncryptionType type, Version version, bool isBackup, bool fips)
        {
            // The type is returned unchanged when there is no encryption, FIPS is not required, or
            // the version is older than 3.5, where FIPSCompliantEncryption starts; e.g. 3.0 with
            // FIPS keeps AES_256_SAFE.
            if (type == EncryptionType.None || !fips || !SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, version))
                return type;
            // Only the two 256-bit types map to AES_256_CAPI, so at 4.6 with FIPS, AES_256_SAFE
            // becomes AES_256_CAPI and any other type becomes AES_128_CAPI.
            return (type == EncryptionType.AES_256_SAFE || type == EncryptionType.AES_256_CAPI) ? EncryptionType.AES_256_CAPI : EncryptionType.AES_128_CAPI;
        }
    }

    #endregion

    #region BackupOperationConfig Class

    /// <summary>
    /// The settings of a backup.
    /// </summary>
    [Serializable]
    public class BackupOperationConfig : OperationConfig, IVirtualDeviceConfig
    {
        private readonly List<string> mirrorBackupFiles = new List<string>();
        /// <summary>
        /// Keyed by archive name, so one archive appears at most once.
        /// </summary>
        private readonly Dictionary<string, DateTime> deletedArchives = new Dictionary<string, DateTime>();

        public BackupOperationConfig()
        {
            // A new backup starts at the default compression level.
            CompressionLevel = CompressionLevel.DEFAULT;
        }

        public override OperationType OperationType { get { return OperationType.Backup; } }

        public string BackupSetName { get; set; }
        public string BackupSetDescription { get; set; }
        public bool VerifyBackup { get; set; }
        public bool InitBackupArchive { get; set; }
        public int NumberOfVirtualDevices { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public bool DeleteOldArchives { get; set; }
        public int DeleteArchiveScalar { get; set; }
        public DeleteArchiveTimeframe DeleteArchiveTimeframe { get; set; }
        public TimeSpan DeleteTimePeriod { get; set; }
        public bool DeleteOldMirrors { get; set; }
        public int DeleteMirrorScalar { get; set; }
        public DeleteArchiveTimeframe DeleteMirrorTimeframe { get; set; }
        public TimeSpan DeleteMirrorTimePeriod { get; set; }
        public bool SqlCopyOnlyBackup { get; set; }
        public bool BackupLogNoTruncate { get; set; }
        public bool BackupLogTruncateOnly { get; set; }
        public bool FailOnMirrorError { get; set; }
        public bool NoSkip { get; set; }
        public int MaxTransferSize { get; set; }
        public int NumberOfBuffers { get; set; }
        public int TransferBlockSize { get; set; }
        public bool NoWrite { get; set; }

        public List<string> MirrorBackupFiles { get { return mirrorBackupFiles; } }

        /// <summary>
        /// The archives deleted by the backup's delete rules, with the time each was deleted.
        /// </summary>
        public Dictionary<string, DateTime> DeletedArchives { get { return deletedArchives; } }

        /// <summary>
        /// Sets the age of archives to delete, as written to command lines: a number and a timeframe, e.g. 7Weeks.
        /// </summary>
        public string DeleteBackupsOlderThan
        {
            set
            {
                int scalar;
                DeleteArchiveTimeframe timeframe;
                // A failed parse sets DeleteOldArchives to false, but the scalar and timeframe are
                // still written.
                DeleteOldArchives = TryParseAge(value, out scalar, out timeframe);
                DeleteArchiveScalar = scalar;
                DeleteArchiveTimeframe = timeframe;
            }
        }

        /// <summary>
        /// Sets the age of mirrored archives to delete, as <see cref="DeleteBackupsOlderThan"/>.
        /// </summary>
        public string DeleteMirrorBackupsOlderThan
        {
            set
            {
                int scalar;
                DeleteArchiveTimeframe timeframe;
                // Works like the archive setter, but fills the mirror fields.
                DeleteOldMirrors = TryParseAge(value, out scalar, out timeframe);
                DeleteMirrorScalar = scalar;
                DeleteMirrorTimeframe = timeframe;
            }
        }

        private static bool TryParseAge(string text, out int scalar, out DeleteArchiveTimeframe timeframe)
        {
            // Null becomes empty, and surrounding whitespace is dropped before the digits are
            // counted.
            text = (text ?? string.Empty).Trim();
            int digits = 0;
            // The digits counted from the start mark where the number ends and the timeframe name
            // begins; for "7Weeks" that is one digit.
            while (digits < text.Length && char.IsDigit(text[digits]))
                digits++;
            // Set first, so Minutes is what the out value holds whenever the number fails and the
            // enum parse is never reached.
            timeframe = DeleteArchiveTimeframe.Minutes;
            // The number must parse before the timeframe is tried: "7Weeks" gives 7 and Weeks. An
            // empty text or a number past int range, such as "99999999999Days", fails here and
            // returns false with scalar 0.
            return int.TryParse(text.Substring(0, digits), out scalar) &&
                   ArgumentHelper.TryParseEnum(text.Substring(digits), out timeframe);
        }
    }

    #endregion

    #region Restore Config Classes

    /// <summary>
    /// The settings shared by restores and verifies.
    /// </summary>
    [Serializable]
    public abstract class CommonRestoreOperationConfig : OperationConfig
    {
        /// <summary>
        /// Which backup set in the archive the restore or verify reads.
        /// </summary>
        public int BackupSetIndex { get; set; }
    }

    /// <summary>
    /// The settings of a restore.
    /// </summary>
    [Serializable]
    public class RestoreOperationConfig : CommonRestoreOperationConfig
    {
        public override OperationType OperationType { get { return OperationType.Restore; } }

        /// <summary>
        /// This reads the virtual OperationType, so it is true only on
        /// InstantRestoreOperationConfig; a plain restore or a verify reports false.
        /// </summary>
        public bool IsInstantRestoreOperation { get { return OperationType == OperationType.InstantRestore; } }
        public bool DisconnectBeforeRestore { get; set; }
        public int LoadDelay { get; set; }
        public bool RestoreReplace { get; set; }
        public DateTime RestoreStopAt { get; set; }
        public string RestoreStopAtMark { get; set; }
        public string RestoreStopBeforeMark { get; set; }
        public DateTime RestoreStopMarkAfterDate { get; set; }
        public bool KeepReplication { get; set; }
        public bool MoveLocationsIncludeSubDirectories { get; set; }
    }

    /// <summary>
    /// The settings of a verify.
    /// </summary>
    [Serializable]
    public class VerifyOperationConfig : RestoreOperationConfig
    {
        /// <summary>
        /// A verify has every restore setting but reports Verify as its type.
        /// </summary>
        public override OperationType OperationType { get { return OperationType.Verify; } }
    }

    /// <summary>
    /// The settings of an instant restore, with the differential and log media sets it applies.
    /// </summary>
    [Serializable]
    public class InstantRestoreOperationConfig : RestoreOperationConfig
    {
        /// <summary>
        /// The differential and log archives this restore applies after the main archive, in list
        /// order.
        /// </summary>
        private readonly List<MediaSetInfo> additionalMediaSets = new List<MediaSetInfo>();

        public override OperationType OperationType { get { return OperationType.InstantRestore; } }

        public List<MediaSetInfo> AdditionalMediaSets { get { return additionalMediaSets; } }
        public bool NoChecksum { get; set; }
        public string LogFile { get; set; }
        public int WaitInMinutes { get; set; }
    }

    #endregion

    #region Media Sets and Files

    /// <summary>
    /// A backup archive applied after the main one.
    /// </summary>
    public interface IMediaSetInfo
    {
        string BackupFilename { get; }
        IEnumerable<string> StripedBackupFiles { get; }
        string EncryptionPrivateKey { get; }
    }

    /// <summary>
    /// A differential or log backup archive applied by an instant restore.
    /// </summary>
    [Serializable]
    public class MediaSetInfo : IMediaSetInfo
    {
        private readonly List<string> stripedBackupFiles = new List<string>();
        private readonly List<DatabaseFile> databaseFiles = new List<DatabaseFile>();

        /// <summary>
        /// The backup type and archive name are fixed here and have only private setters.
        /// </summary>
        public MediaSetInfo(BackupType backupType, string backupFilename)
        {
            BackupType = backupType;
            BackupFilename = backupFilename;
        }

        public BackupType BackupType { get; private set; }
        public string BackupFilename { get; private set; }
        public int BackupSetIndex { get; set; }
        public string EncryptionPrivateKey { get; set; }
        public List<string> StripedBackupFiles { get { return stripedBackupFiles; } }
        public List<DatabaseFile> DatabaseFiles { get { return databaseFiles; } }

        /// <summary>
        /// The interface sees the same list, typed as a read-only sequence.
        /// </summary>
        IEnumerable<string> IMediaSetInfo.StripedBackupFiles { get { return stripedBackupFiles; } }
    }

    /// <summary>
    /// A file of a database, and where a restore moves it.
    /// </summary>
    [Serializable]
    public class DatabaseFile
    {
        public string LogicalFilename { get; set; }
        public string LogicalFilegroup { get; set; }
        public string PhysicalFilename { get; set; }
        public string MovePhysicalFilename { get; set; }
    }

    /// <summary>
    /// A config whose data flows through several virtual devices.
    /// </summary>
    public interface IVirtualDeviceConfig
    {
        int NumberOfVirtualDevices { get; set; }
    }

    #endregion

    #region IoErrorRetrySettings Class

    /// <summary>
    /// How an operation retries after an I/O error: the seconds between retries, the seconds one
    /// retry may take and the seconds all retries may take.
    /// </summary>
    [Serializable]
    public sealed class IoErrorRetrySettings
    {
        /// <summary>
        /// Three fields of 21 bits each fill 63 bits, so the packed value never reaches the sign
        /// bit of a long.
        /// </summary>
        private const int FieldBits = 21;
        /// <summary>
        /// 2^21 - 1, i.e. 2097151, the largest number a field can hold.
        /// </summary>
        private const long FieldMask = (1L << FieldBits) - 1;

        /// <summary>
        /// 10 seconds between retries, 60 seconds for one retry, 300 seconds for all of them.
        /// </summary>
        public static readonly IoErrorRetrySettings Default = new IoErrorRetrySettings(10, 60, 300);
        public static readonly IoErrorRetrySettings Disabled = new IoErrorRetrySettings(0, 0, 0);

        public IoErrorRetrySettings(int retryInterval, int retrySeconds, int totalRetrySeconds)
        {
            RetryInterval = retryInterval;
            RetrySeconds = retrySeconds;
            TotalRetrySeconds = totalRetrySeconds;
        }

        public int RetryInterval { get; private set; }
        public int RetrySeconds { get; private set; }
        public int TotalRetrySeconds { get; private set; }

        /// <summary>
        /// Packs the three numbers into one value, 21 bits each.
        /// </summary>
        public long ToInt64()
        {
            // The interval goes in the top field, the per-retry seconds in the middle and the
            // total in the low bits. For Default this is 10<<42 | 60<<21 | 300 = 43980590940460.
            // Bits above 21, including those of a negative number, are cut off.
            return ((RetryInterval & FieldMask) << (2 * FieldBits)) | ((RetrySeconds & FieldMask) << FieldBits) | (TotalRetrySeconds & FieldMask);
        }

        public static IoErrorRetrySettings FromInt64(long value)
        {
            // Undoes ToInt64 by shifting and masking each field, so every number it gives back
            // lies between 0 and 2097151.
            return new IoErrorRetrySettings((int)((value >> (2 * FieldBits)) & FieldMask), (int)((value >> FieldBits) & FieldMask), (int)(value & FieldMask));
        }

        public override bool Equals(object obj)
        {
            IoErrorRetrySettings other = obj as IoErrorRetrySettings;
            // Settings are equal when their packed values match, so numbers that differ only above
            // the 21 bits compare equal.
            return other != null && other.ToInt64() == ToInt64();
        }

        public override int GetHashCode()
        {
            // Hashing the same packed value keeps the hash consistent with Equals.
            return ToInt64().GetHashCode();
        }
    }

    #endregion

    /// <summary>
    /// The names the command-line parser stores TSM options under: the <see cref="TSMOption"/> keys.
    /// </summary>
    public static class TsmOptionNames
    {
        /// <summary>
        /// Each constant is a TSMOption value, so code that uses these names reads and writes the
        /// same StorageConfigOptions keys.
        /// </summary>
        public const TSMOption TSM_BADM_OWNER = TSMOption.ClientNode;
        public const TSMOption TSM_BADM_FSPACE = TSMOption.Filespace;
        public const TSMOption TSM_OWNERPASSWORD = TSMOption.ClientOwnerPassword;
        public const TSMOption TSM_CONFIG = TSMOption.ConfigFile;
        public const TSMOption TSM_BADM_HLQ = TSMOption.HighLevel;
        public const TSMOption TSM_BADM_LLQ = TSMOption.LowLevel;
        public const TSMOption TSM_BADM_INACTIVE = TSMOption.IncludeInactive;
        public const TSMOption TSM_BADM_ID = TSMOption.Id;
        public const TSMOption TSM_BADM_MC = TSMOption.ManagementClass;
        public const TSMOption TSM_SERVER_ADDRESS = TSMOption.TcpServerAddress;
        public const TSMOption TSM_BADM_TCPPORT = TSMOption.TcpPort;
    }
}
