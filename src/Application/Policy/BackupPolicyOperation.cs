using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{

    /// <summary>
    /// BackupPolicyOperation class <BR></BR>
    /// Constructors
    /// </summary>
    public class BackupPolicyOperation : IBackupConfig
    {
        #region Private Variables
        private BackupType mType;
        private bool mEnabled;
        private bool mVerifyBackupIntegrity;
        private bool mEnableOlr;
        private bool mEnableCrossBlade;
        private CompressionLevel mCompressionLevel;
        private EncryptionType mEncryptionType;
        private string mEncryptionPassword;
        private readonly BackupPolicyOperationLocation mLocation;
        private readonly PolicyOperationSchedule mSchedule;
        private bool mTruncateTransactionLog;
        private int mThreadCount;
        private bool mUseChecksums;
        private bool mIgnoreChecksumErrors;
        private bool mCopyOnly;
        private bool mReadWriteFilegroups;
        private PolicyOperationCredentialType mPolicyOperationCredentialType;
        private System.Net.NetworkCredential mWindowsCredential;
        private PolicyEditState mEditState;
        private IoErrorRetrySettings mIoRetrySettings;
        /// <summary>
        /// True if to backup logins
        /// </summary>
        private bool mIncludeLogins;
        #endregion


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="backupType">type of backup</param>
        public BackupPolicyOperation(BackupType backupType)
        {
            mType = backupType;
            mCompressionLevel = CompressionLevel.DEFAULT;
            mEncryptionType = EncryptionType.None;
            mEncryptionPassword = string.Empty;
            mLocation = new BackupPolicyOperationLocation(this);
            mSchedule = new PolicyOperationSchedule();
            mThreadCount = 0;
            // Set through the properties so their type rules apply: OLR stays off, and cross-blade
            // is forced off for File backups.
            UseObjectLevelRecovery = false;
            UseCrossBlade = true;
            mTruncateTransactionLog = true;
            mEditState = PolicyEditState.Create;
            mPolicyOperationCredentialType = PolicyOperationCredentialType.ServiceAccount;
            // New operations start with the default retry settings; the property only falls back
            // to Disabled when null is assigned.
            mIoRetrySettings = IoErrorRetrySettings.Default;
            mIncludeLogins = false;
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="original">policy operation to copy</param>
        private BackupPolicyOperation(BackupPolicyOperation original)
        {
            mType = original.mType;
            mEditState = original.mEditState;

            mCompressionLevel = original.mCompressionLevel;
            mCopyOnly = original.mCopyOnly;
            mEnabled = original.mEnabled;
            // string.Copy throws on null, so this assumes the source password is not null; the
            // constructor and Load never leave it null.
            mEncryptionPassword = string.Copy(original.mEncryptionPassword);
            mEncryptionType = original.mEncryptionType;
            mIgnoreChecksumErrors = original.mIgnoreChecksumErrors;
            mReadWriteFilegroups = original.mReadWriteFilegroups;
            mThreadCount = original.mThreadCount;
            mTruncateTransactionLog = original.mTruncateTransactionLog;
            mUseChecksums = original.mUseChecksums;
            mEnableOlr = original.mEnableOlr;
            mEnableCrossBlade = original.mEnableCrossBlade;
            mVerifyBackupIntegrity = original.mVerifyBackupIntegrity;
            mPolicyOperationCredentialType = original.mPolicyOperationCredentialType;

            // A new NetworkCredential is built so that editing the clone's credential does not
            // change the original.
            mWindowsCredential = original.mWindowsCredential != null ? new System.Net.NetworkCredential(original.mWindowsCredential.UserName, original.mWindowsCredential.Password, original.mWindowsCredential.Domain) : null;

            // The location is cloned with this new instance as its owner, matching the
            // constructor, which passes this to the location.
            mLocation = original.mLocation.Clone(this);

            mSchedule = original.mSchedule.Clone();

            // The retry settings are assigned, not cloned, so both instances share the same value.
            mIoRetrySettings = original.mIoRetrySettings;
            mIncludeLogins = original.mIncludeLogins;
        }

        #region Properties

        #region Public Properties

        /// <summary>
        /// Gets the backup type.
        /// </summary>
        /// <value>The type.</value>
        public BackupType BackupType
        {
            get { return mType; }
        }

        /// <summary>
        /// Gets the Type String.
        /// </summary>
        /// <value>The type string.</value>
        public string BackupTypeString
        {
            get
            {
                switch (mType)
                {
                    case BackupType.Full:
                        return "Full";
                    case BackupType.Differential:
                        return "Differential";
                    case BackupType.Log:
                        return "Log";
                    case BackupType.File:
                        return "File";
                }

                // Types not listed here give an empty string, which also appears in the save error
                // message.
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this operation is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool Enabled
        {
            get { return mEnabled; }
            set { mEnabled = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [verify backup integrity on complete].
        /// </summary>
        /// <value><c>true</c> if [verify backup integrity on complete]; otherwise, <c>false</c>.</value>
        public bool VerifyBackupIntegrityOnComplete
        {
            get { return mVerifyBackupIntegrity; }
            set { mVerifyBackupIntegrity = value; }
        }

        /// <summary>
        /// Gets or sets if OLR is enabled
        /// </summary>
        public bool UseObjectLevelRecovery
        {
            get { return mEnableOlr; }
            // Setting this on a non-Full operation always stores false, so the order of assignment
            // after construction does not matter for other types.
            set { mEnableOlr = (mType == BackupType.Full) ? value : false; } /* Invalid for anything but Full backups */
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use cross blade support]
        /// </summary>
        /// <value><c>true</c> if [use cross blade support]; otherwise, <c>false</c>.</value>
        public bool UseCrossBlade
        {
            get { return mEnableCrossBlade; }
            // For File backups this always stores false whatever value is passed.
            set { mEnableCrossBlade = (mType != BackupType.File) ? value : false; } /* CrossBlade is invalid for file backups */
        }

        /// <summary>
        /// Gets or sets the type of the compression used when backup is performed.
        /// </summary>
        /// <value>The type of the compression.</value>
        public CompressionLevel CompressionLevel
        {
            get { return mCompressionLevel; }
            set { mCompressionLevel = value; }
        }

        /// <summary>
        /// Gets or sets the type of the encryption used when backup is performed.
        /// </summary>
        /// <value>The type of the encryption.</value>
        public EncryptionType EncryptionType
        {
            get { return mEncryptionType; }
            set { mEncryptionType = value; }
        }

        /// <summary>
        /// Gets or sets the encryption password.
        /// </summary>
        /// <value>The encryption password.</value>
        public string EncryptionPassword
        {
            get { return mEncryptionPassword; }
            set { mEncryptionPassword = value; }
        }

        /// <summary>
        /// Gets the location.
        /// </summary>
        /// <value>The location.</value>
        public BackupPolicyOperationLocation Location
        {
            get { return mLocation; }
        }

        /// <summary>
        /// Gets the PolicyOperationSchedule.
        /// </summary>
        /// <value>The schedule.</value>
        public PolicyOperationSchedule Schedule
        {
            get { return mSchedule; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [truncate transaction log].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [truncate transaction log]; otherwise, <c>false</c>.
        /// </value>
        public bool TruncateTransactionLog
        {
            get { return mTruncateTransactionLog; }
            set { mTruncateTransactionLog = value; }
        }

        /// <summary>
        /// Gets or sets the thread count.
        /// </summary>
        /// <value>The thread count.</value>
        public int ThreadCount
        {
            get { return mThreadCount; }
            set { mThreadCount = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [use checksums].
        /// </summary>
        /// <value><c>true</c> if [use checksums]; otherwise, <c>false</c>.</value>
        public bool UseChecksums
        {
            get { return mUseChecksums; }
            set { mUseChecksums = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [sql ignores checksum errors].
        /// </summary>
        /// <value><c>true</c> if [sql ignores checksum errors]; otherwise, <c>false</c>.</value>
        public bool IgnoreChecksumErrors
        {
            get { return mIgnoreChecksumErrors; }
            set { mIgnoreChecksumErrors = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is copy only.
        /// </summary>
        /// <value><c>true</c> if this instance is copy only; otherwise, <c>false</c>.</value>
        public bool CopyOnly
        {
            get { return mCopyOnly; }
            set { mCopyOnly = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [read write filegroups].
        /// </summary>
        /// <value>
        /// 	<c>true</c> if [read write filegroups]; otherwise, <c>false</c>.
        /// </value>
        public bool ReadWriteFilegroups
        {
            get { return mReadWriteFilegroups; }
            set { mReadWriteFilegroups = value; }
        }

        /// <summary>
        /// The Security model to use for this operation
        /// </summary>
        /// <value>The security model</value>
        public PolicyOperationCredentialType CredentialType
        {
            get { return mPolicyOperationCredentialType; }
            set { mPolicyOperationCredentialType = value; }
        }

        /// <summary>
        /// Get/set the Windows credential.
        /// </summary>
        /// <value>The credential.</value>
        public System.Net.NetworkCredential WindowsCredential
        {
            get { return mWindowsCredential; }
            set { mWindowsCredential = value; }
        }

        /// <summary>
        /// Gets or sets the PolicyEditState which will be noted in DateBase
        /// </summary>
        public PolicyEditState EditState
        {
            get { return mEditState; }
            set { mEditState = value; }
        }

        /// <summary>
        /// Gets or sets the settings to retry I/O errors.
        /// </summary>
        public IoErrorRetrySettings IoRetrySettings
        {
            //We've seen where null is showing up - see DFCT-3064.
            //Another scenario when this can cause a problem is if we load values of last policy run and try to save that on UI and we don't set IoRetrySettings to it
            get { return mIoRetrySettings ?? IoErrorRetrySettings.Disabled; }
            // Null is replaced by Disabled on both get and set, so callers and Save never see a
            // null value.
            set { mIoRetrySettings = value ?? IoErrorRetrySettings.Disabled; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [include logins]
        /// </summary>
        /// <value><c>true</c> if [include logins]; otherwise, <c>false</c>.</value>
        public bool IncludeLogins
        {
            get { return mIncludeLogins; }
            // For anything but Full backups this always stores false.
            set { mIncludeLogins = (mType == BackupType.Full) ? value : false; } /* Invalid for anything but Full backups */
        }

        #endregion

        #region Interface: IBackupConfig

        /// <summary>
        /// Virtual device count and thread count are one value under two names.
        /// </summary>
        int IBackupConfig.NumberOfVirtualDevices
        {
            get { return ThreadCount; }
            set { ThreadCount = value; }
        }

        #endregion

        #endregion

        #region Methods

        /// <summary>
        /// Saves the self into specified database tables under specified policy.
        /// </summary>
        /// <param name="connection">Connection to be used in save.</param>
        /// <param name="transaction">Transaction to be used in save.</param>
        /// <param name="policyId">The policy id.</param>
        public void Save(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            int operationId = -1;

            using (System.Data.DataTable result = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperation",
                        SqlServerHelper.NewParameter("@policy_id", System.Data.SqlDbType.Int, policyId), /* Parent Policy ID */
                        SqlServerHelper.NewParameter("@operation_type", System.Data.SqlDbType.Int, mType), /* Operation Type */
                        SqlServerHelper.NewParameter("@verify_integrity", System.Data.SqlDbType.Bit, mVerifyBackupIntegrity), /* Verify Backup Integrity - True or False */
                        SqlServerHelper.NewParameter("@compression_type", System.Data.SqlDbType.Int, mCompressionLevel), /* Compression Level */
                        SqlServerHelper.NewParameter("@encrytpion_type", System.Data.SqlDbType.Int, mEncryptionType), /* Encryption Type */
                        SqlServerHelper.NewParameter("@password", System.Data.SqlDbType.NVarChar, 128, string.IsNullOrEmpty(mEncryptionPassword) ? "" : Encryption.EncryptionHelper.QuickEncrypt(mEncryptionPassword)), /* Encryption Password */
                        SqlServerHelper.NewParameter("@truncate_log", System.Data.SqlDbType.Bit, mTruncateTransactionLog), /* Truncate only for LogBackups */
                        SqlServerHelper.NewParameter("@thread_count", System.Data.SqlDbType.Int, mThreadCount), /* Thread count */
                        SqlServerHelper.NewParameter("@use_checksums", System.Data.SqlDbType.Bit, mUseChecksums), /* Use Checksums */
                        SqlServerHelper.NewParameter("@ignore_checksum_errors", System.Data.SqlDbType.Bit, mIgnoreChecksumErrors), /* Continue after error */
                        SqlServerHelper.NewParameter("@copy_only", System.Data.SqlDbType.Bit, mCopyOnly), /* Copy only flag */
                        SqlServerHelper.NewParameter("@read_write_filegroups", System.Data.SqlDbType.Bit, mReadWriteFilegroups), /* Backup read-write filegroups only */
                        SqlServerHelper.NewParameter("@olr_enabled", System.Data.SqlDbType.Bit, mEnableOlr), /* True if OLR is enabled, false if not */
                        SqlServerHelper.NewParameter("@crossblade_enabled", System.Data.SqlDbType.Bit, mEnableCrossBlade), /* True if Cross-Blade is enabled, false if not */
                        SqlServerHelper.NewParameter("@operation_type2", System.Data.SqlDbType.Int, mPolicyOperationCredentialType), /* Specifies the type of credential used for operations */
                        SqlServerHelper.NewParameter("@constraint1", System.Data.SqlDbType.NVarChar, 128, mWindowsCredential == null ? string.Empty : Encryption.EncryptionHelper.QuickEncrypt(mWindowsCredential.Domain + @"\" + mWindowsCredential.UserName)), /* Windows Username */
                        SqlServerHelper.NewParameter("@constraint2", System.Data.SqlDbType.NVarChar, 128, mWindowsCredential == null ? string.Empty : Encryption.EncryptionHelper.QuickEncrypt(mWindowsCredential.Password)), /* Windows Password */
                        SqlServerHelper.NewParameter("@retry_settings", System.Data.SqlDbType.BigInt, IoRetrySettings.ToInt64()), /* IO retry settings */
                        SqlServerHelper.NewParameter("@include_logins", System.Data.SqlDbType.Bit, mIncludeLogins))) /* True if backup logins */
            {
                // The procedure is expected to return the new or updated operation id in the first
                // column of the first row.
                if (result != null && result.Rows.Count != 0)
                    operationId = Convert.ToInt32(result.Rows[0][0].ToString());
            }

            // A negative id means the procedure returned no rows, so nothing is saved for the
            // location or schedule, which both need a valid operation id.
            if (operationId < 0)
                throw new ApplicationException("Failed to save " + BackupTypeString + " operation location " + mLocation.ArchiveLocation);

            // Location and schedule are saved after the operation row because both need the
            // operation id that mc_SaveBackupPolicyOperation returns.
            mLocation.Save(connection, transaction, operationId, policyId);
            mSchedule.Save(connection, transaction, operationId, policyId);
        }

        public void Load(SqlConnection connection, SqlTransaction transaction, int policyId)
        {
            int operationId;

            // Look it up by the policy and the type
            List<System.Data.SqlClient.SqlParameter> sqlParams = new List<System.Data.SqlClient.SqlParameter>();
            sqlParams.Add(new SqlParameter("@policy_id", System.Data.DbType.Int32));
            sqlParams.Add(new SqlParameter("@operation_type", System.Data.DbType.Int32));

            sqlParams[0].Value = policyId;
            sqlParams[1].Value = (int)mType;

            using (System.Data.DataTable result = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperation", sqlParams.ToArray()))
            {
                // Missing rows are logged and then thrown, so the caller's transaction can be
                // rolled back.
                if (result == null || result.Rows.Count == 0)
                {
                    Logger.Error("Failed to load operation for policy id = " + policyId);
                    throw new ApplicationException("Failed to load operation for policy id = " + policyId);
                }

                // We know there can only be one of these operation types per policy,
                //      so just select the first row
                operationId = Convert.ToInt32(result.Rows[0]["operation_id"].ToString());

                // Load overwrites mType with the stored value, but the row was selected by the
                // current mType, so the two should match; the property setters that restrict OLR,
                // cross-blade and logins by type are bypassed here, so stored flags are taken as
                // they are.
                mType = (BackupType)Convert.ToInt32(result.Rows[0]["operation_type"].ToString());
                mVerifyBackupIntegrity = Convert.ToBoolean(result.Rows[0]["verify_integrity"].ToString());
                mCompressionLevel = (CompressionLevel)Convert.ToInt32(result.Rows[0]["compression_type"].ToString());
                mEncryptionType = (EncryptionType)Convert.ToInt32(result.Rows[0]["encryption_type"].ToString());
                mEncryptionPassword = result.Rows[0]["password"].ToString();
                mTruncateTransactionLog = Convert.ToBoolean(result.Rows[0]["truncate_log"].ToString());
                mThreadCount = Convert.ToInt32(result.Rows[0]["thread_count"].ToString());
                mUseChecksums = Convert.ToBoolean(result.Rows[0]["use_checksums"].ToString());
                mIgnoreChecksumErrors = Convert.ToBoolean(result.Rows[0]["ignore_checksum_errors"].ToString());
                mCopyOnly = Convert.ToBoolean(result.Rows[0]["copy_only"].ToString());
                mReadWriteFilegroups = Convert.ToBoolean(result.Rows[0]["read_write_filegroups"].ToString());
                mEnableOlr = Convert.ToBoolean(result.Rows[0]["olr_enabled"].ToString());
                mEnableCrossBlade = Convert.ToBoolean(result.Rows[0]["crossblade_enabled"].ToString());
                mPolicyOperationCredentialType = (PolicyOperationCredentialType)Convert.ToInt32(result.Rows[0]["operation_type2"].ToString());
                mIoRetrySettings = IoErrorRetrySettings.FromInt64(Convert.ToInt64(result.Rows[0]["retry_settings"].ToString()));
                mIncludeLogins = Convert.ToBoolean(result.Rows[0]["include_logins"].ToString());

                // The password is stored encrypted by QuickEncrypt in Save; an empty value is
                // stored as an empty string and is left as is rather than passed to QuickDecrypt.
                if (!string.IsNullOrEmpty(mEncryptionPassword))
                    mEncryptionPassword = Encryption.EncryptionHelper.QuickDecrypt(mEncryptionPassword);

                // The Windows account is only rebuilt when the credential type is WindowsAccount;
                // otherwise mWindowsCredential keeps whatever value it had before Load.
                if (mPolicyOperationCredentialType == PolicyOperationCredentialType.WindowsAccount)
                {
                    string windowsCredentialString = Encryption.EncryptionHelper.QuickDecrypt(result.Rows[0]["constraint1"].ToString());
                    string windowsPasswordString = Encryption.EncryptionHelper.QuickDecrypt(result.Rows[0]["constraint2"].ToString());

                    // Save writes the account as Domain + "\" + UserName, so after decrypting, the
                    // part before the first backslash is the domain and the next part is the user
                    // name. A value with no backslash leaves cred with one element and cred[1]
                    // throws IndexOutOfRangeException.
                    string[] cred = windowsCredentialString.Split('\\');
                    string userDomain = cred[0];
                    string userName = cred[1];

                    mWindowsCredential = new System.Net.NetworkCredential(userName, windowsPasswordString, userDomain);
                }
            } // end using

            // Location and schedule rows are keyed by the operation id read above, so they can
            // only be loaded after the operation row.
            mLocation.Load(connection, transaction, operationId, policyId);
            mSchedule.Load(connection, transaction, operationId, policyId);
        }

        public BackupPolicyOperation Clone()
        {
            return new BackupPolicyOperation(this);
        }

        public string GetJobStepName(DatabaseBackupMode backupMode)
        {
            switch (backupMode)
            {
                case DatabaseBackupMode.All:
                    return "Melretro SQLsafe DB backup job for all databases";
                case DatabaseBackupMode.User:
                    return "Melretro SQLsafe DB backup job for all user databases";
                case DatabaseBackupMode.System:
                    return "Melretro SQLsafe DB backup job for all system databases";
                case DatabaseBackupMode.Specific:
                    return "Melretro SQLsafe backup job step";
            }

            // Modes not listed return an empty name.
            return string.Empty;
        }

        /// <summary>
        /// Compares the object with the current one for equality
        /// </summary>
        /// <param name="obj">object to compare with</param>
        /// <returns>true if the objects are the same, false if they're different</returns>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is BackupPolicyOperation))
                return false;

            BackupPolicyOperation compareTo = obj as BackupPolicyOperation;

            // Location and Schedule are refernce types, so compare them differently
            if (!mLocation.Equals(compareTo.Location))
                return false;

            if (!mSchedule.Equals(compareTo.Schedule))
                return false;

            // One side with a credential and one without counts as different.
            if (mWindowsCredential == null && compareTo.mWindowsCredential != null)
                return false;

            if (mWindowsCredential != null && compareTo.mWindowsCredential == null)
                return false;

            if (mWindowsCredential != null && compareTo.mWindowsCredential != null)
            {
                string myCredential = mWindowsCredential.Domain + @"\" + mWindowsCredential.UserName;
                string theirCredential = compareTo.mWindowsCredential.Domain + @"\" + compareTo.mWindowsCredential.UserName;

                // Domain and user name are compared ignoring case, but the password comparison
                // below is case sensitive.
                if (string.Compare(myCredential, theirCredential, true) != 0)
                    return false;

                if (mWindowsCredential.Password != compareTo.mWindowsCredential.Password)
                    return false;
            }

            // EditState and Enabled are part of equality, so two operations with the same backup
            // settings but different edit states are not equal.
            return
                mType == compareTo.BackupType &&
                mCompressionLevel == compareTo.CompressionLevel &&
                mCopyOnly == compareTo.CopyOnly &&
                mPolicyOperationCredentialType == compareTo.CredentialType &&
                mEditState == compareTo.EditState &&
                mEnabled == compareTo.mEnabled &&
                mEncryptionPassword == compareTo.EncryptionPassword &&
                mEncryptionType == compareTo.mEncryptionType &&
                mIgnoreChecksumErrors == compareTo.IgnoreChecksumErrors &&
                mReadWriteFilegroups == compareTo.ReadWriteFilegroups &&
                mThreadCount == compareTo.ThreadCount &&
                mTruncateTransactionLog == compareTo.TruncateTransactionLog &&
                mUseChecksums == compareTo.UseChecksums &&
                mEnableOlr == compareTo.UseObjectLevelRecovery &&
                mEnableCrossBlade == compareTo.UseCrossBlade &&
                mVerifyBackupIntegrity == compareTo.VerifyBackupIntegrityOnComplete &&
                IoRetrySettings.Equals(compareTo.IoRetrySettings) &&
                mIncludeLogins == compareTo.IncludeLogins;
        }

        /// <summary>
        /// Generates the hash code for the object
        /// </summary>
        /// <returns>the hash code</returns>
        public override int GetHashCode()
        {
            // The hash stays reference-based while Equals compares values, so equal instances can
            // hash differently in dictionaries and sets.
            return base.GetHashCode();
        }

        /// <summary>
        /// Returns a backup operation configuration on backup options set for current instance
        /// </summary>
        public Service.Backup.BackupOperationConfig CreateConfig(PolicyInstanceInfo instanceInfo, Guid policyGuid, string policyName, bool fipsEnabled)
        {
            BackupOperationConfig configuration = new BackupOperationConfig();
            configuration.InternalFipsEncryptionRequired = fipsEnabled;

            configuration.PolicyGuid = policyGuid;
            configuration.BackupSetName = string.Format("{0} backup for policy {1}", BackupType, policyName);
            configuration.BackupSetDescription = string.Empty;
            configuration.BackupType = BackupType;
            configuration.VerifyBackup = VerifyBackupIntegrityOnComplete;
            // Both File and DiskStriped go to disk storage; any other location type is handled as
            // TSM, both here and in the location branch below.
            configuration.StorageType = (Location.Type == PolicyLocationType.File || Location.Type == PolicyLocationType.DiskStriped) ? StorageDevice.File : StorageDevice.Tsm;
            configuration.InitBackupArchive = false;
            configuration.SqlServerInstanceName = instanceInfo.InstanceName;
            configuration.SqlServerCaseSensitive = instanceInfo.IsCaseSensitive;
            configuration.NumberOfVirtualDevices = ThreadCount;
            // This overrides the false set a few lines above; appending to an existing archive
            // means the archive is not initialised.
            configuration.InitBackupArchive = !Location.AppendArchive;
            configuration.CrossBladeEnabled = UseCrossBlade;
            configuration.CompressionLevel = CompressionLevel;
            // The stored encryption type is mapped to one compatible with the minimum supported
            // policy version and with the FIPS setting, so the effective type can differ from
            // EncryptionType; the key below depends on this mapped value.
            configuration.EncryptionType = OperationConfig.GetCompatibleEncryptionType(EncryptionType, SQLsafeVersion.MinimumSupportedBackupPolicy, true, fipsEnabled);
            configuration.SecurityModel = instanceInfo.AuthToken.SecurityModel;
            configuration.BackupServer = instanceInfo.ServerName;
            configuration.DeleteOldArchives = Location.RemoveOldFiles;
            configuration.SqlChecksum = UseChecksums;
            configuration.SqlContinueAfterError = IgnoreChecksumErrors;
            configuration.SqlCopyOnlyBackup = CopyOnly;
            configuration.SqlReadWriteFilegroups = ReadWriteFilegroups;
            configuration.IoRetrySettings = IoRetrySettings;
            configuration.IncludeLogins = IncludeLogins;


            // With WindowsAccount the credential must have been set, since a null
            // WindowsCredential throws NullReferenceException here.
            if (CredentialType == PolicyOperationCredentialType.WindowsAccount)
            {
                var credentials = WindowsCredential;
                string user = string.Format(@"{0}\{1}", credentials.Domain, credentials.UserName);
                string pass = credentials.Password;

                configuration.WindowsUsername = user;
                configuration.WindowsPassword = pass;
            }
            else
            {
                configuration.WindowsUsername = null;
                configuration.WindowsPassword = null;
            }

            if (configuration.EncryptionType != EncryptionType.None)
            {
                // The password only becomes the key when the mapped type is not None.
                configuration.EncryptionPrivateKey = EncryptionPassword;
            }

            //If the backup is a log backup, check to see if it is a NO_TRUNCATE backup
            if (BackupType == BackupType.Log)
            {
                // Only log backups get this flag: keeping the log untruncated is expressed as
                // NO_TRUNCATE, the inverse of TruncateTransactionLog.
                configuration.BackupLogNoTruncate = !TruncateTransactionLog;
            }

            // SQL login details are only passed for the User security model; other models leave
            // them unset.
            if (configuration.SecurityModel == SecurityModel.User)
            {
                configuration.SqlServerUsername = instanceInfo.AuthToken.Username;
                configuration.SqlServerPassword = instanceInfo.AuthToken.Password;
            }

            // Set the backup locations
            if (Location.Type == PolicyLocationType.File)
            {
                configuration.BackupFilename = Location.ArchiveLocation;

                // Setting mirrors if they are enabled
                if (Location.EnableMirroring)
                {
                    // Each mirror path is trimmed, and blank entries are skipped so no empty
                    // mirror target is added.
                    for (int i = 0; i < Location.Paths.Count; i++)
                    {
                        string mirrorLocation = Location.Paths[i].Trim();
                        if (!String.IsNullOrEmpty(mirrorLocation))
                        {
                            configuration.MirrorBackupFiles.Add(mirrorLocation);
                        }
                    }
                }

                // Check the FailOnMirrorError level
                configuration.FailOnMirrorError = Location.FailOnMirrorError;
                configuration.DeleteOldMirrors = Location.RemoveOldMirrors;
            }
            else if (Location.Type == PolicyLocationType.DiskStriped)
            {
                // For striped disk backups the first path is the main backup file and every
                // following path is an extra stripe, so Paths must hold at least one entry.
                configuration.BackupFilename = Location.Paths[0];

                // Starts at 1 because Paths[0] is already used as BackupFilename.
                for (int i = 1; i < Location.Paths.Count; i++)
                {
                    configuration.StripedBackupFiles.Add(Location.Paths[i]);
                }
            }
            else
            {
                // TSM Backup Type
                configuration.StorageConfigOptions.Add(Tape.TSM.TSMOption.ConfigFile, Location.ConfigurationFileLocation);
                configuration.StorageConfigOptions.Add(Tape.TSM.TSMOption.HighLevel, Location.HighLevel);
                configuration.StorageConfigOptions.Add(Tape.TSM.TSMOption.LowLevel, Location.LowLevel);

                // The management class is only passed to TSM when it is set.
                if (!String.IsNullOrEmpty(Location.ManagementClass))
                {
                    configuration.StorageConfigOptions.Add(Tape.TSM.TSMOption.ManagementClass, Location.ManagementClass);
                }
            }

            // Check if old files archived files are to be deleted
            if (configuration.DeleteOldArchives)
            {
                // A timeframe that matches no case leaves a zero span while the scalar and
                // timeframe are still copied.
                TimeSpan timeSpan = new TimeSpan();
                int value = Location.DeleteOldFilesScalar;
                switch (Location.DeleteOldFilesTimeframe)
                {
                    case DeleteArchiveTimeframe.Minutes:
                        {
                            timeSpan = new TimeSpan(0, value, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Hours:
                        {
                            timeSpan = new TimeSpan(value, 0, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Days:
                        {
                            timeSpan = new TimeSpan(value, 0, 0, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Weeks:
                        {
                            // Weeks become days: a scalar of 2 gives a 14-day span.
                            timeSpan = new TimeSpan(value * 7, 0, 0, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Months:
                        {
                            // Months vary in length, so the span is measured back from the current
                            // time; for example, one month back from the 31st of March reaches the
                            // 28th or 29th of February, giving 31 days, while from the 30th of
                            // April it gives 30 days.
                            timeSpan = DateTime.Now - DateTime.Now.AddMonths(-value);
                            break;
                        }
                }

                configuration.DeleteTimePeriod = timeSpan;
                configuration.DeleteArchiveScalar = value;
                configuration.DeleteArchiveTimeframe = Location.DeleteOldFilesTimeframe;
            }

            if (configuration.DeleteOldMirrors)
            {
                TimeSpan timeSpan = new TimeSpan();
                int value = Location.DeleteOldMirrorsScalar;
                switch (Location.DeleteOldMirrorsTimeframe)
                {
                    case DeleteArchiveTimeframe.Minutes:
                        {
                            timeSpan = new TimeSpan(0, value, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Hours:
                        {
                            timeSpan = new TimeSpan(value, 0, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Days:
                        {
                            timeSpan = new TimeSpan(value, 0, 0, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Weeks:
                        {
                            // Weeks become days: a scalar of 3 gives a 21-day span.
                            timeSpan = new TimeSpan(value * 7, 0, 0, 0);
                            break;
                        }

                    case DeleteArchiveTimeframe.Months:
                        {
                            // Same calendar-based month span as for archives; the result depends
                            // on the date when the config is created.
                            timeSpan = DateTime.Now - DateTime.Now.AddMonths(-value);
                            break;
                        }
                }

                configuration.DeleteMirrorTimePeriod = timeSpan;
                configuration.DeleteMirrorScalar = value;
                configuration.DeleteMirrorTimeframe = Location.DeleteOldMirrorsTimeframe;
            }

            return configuration;
        }

        #endregion
    }
}
