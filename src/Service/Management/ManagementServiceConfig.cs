/*
 * Holds the management service's settings: the repository SQL Server location and login, a query
 * timeout, SMTP and Windows event log alerting, and a policy refresh interval, all on top of the
 * inherited ServiceConfig state. The class is binary-serializable. Fields marked OptionalField may
 * be missing from older serialized data, and OnDeserializedMethod fills the ones whose default
 * values would be unusable. The SQL password is kept only in encrypted form and decrypted on read.
 * Copy produces an independent object with its own Guid and SMTP settings, and
 * TryGetRepositoryConnectionInfo builds a SqlServerConnectionInfo only when the repository fields
 * are complete enough to connect.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;

using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Service.Management
{

    /// <summary>
    /// Binary serialization stores the private fields by name, so renaming or removing one changes
    /// what older data can load into. A newly added field needs OptionalField and a default in
    /// OnDeserializedMethod.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "This is basic config class that pulls in a lot of sub types")]
    public sealed class ManagementServiceConfig : ServiceConfig
    {
        /// <summary>
        /// Value in seconds used when no interval is stored. It lies inside the 15 to 300 range
        /// that the setter enforces.
        /// </summary>
        public const int DefaultPolicyRefreshInterval = 60;

        private string serverInstance;
        private string databaseName;
        private SecurityModel securityModel;
        private string sqlUsername;
        /// <summary>
        /// Holds the text produced by EncryptionHelper.QuickEncrypt, or null when no password is
        /// set. Use SqlPassword to get plain text.
        /// </summary>
        private string sqlPassword;
        private int sqlQueryTimeout;

        /// <summary>
        /// When older data lacks this field it deserializes as Guid.Empty, and OnDeserializedMethod
        /// then assigns a new value.
        /// </summary>
        [OptionalField]
        private Guid guid;

        [OptionalField]
        private SmtpNotificationSettings smtpSettings;

        [OptionalField]
        private bool notifyToWindowsEventLog;

        /// <summary>
        /// Zero means unset. The getter reports DefaultPolicyRefreshInterval for it, and
        /// OnDeserializedMethod replaces it on load.
        /// </summary>
        [OptionalField]
        private int policyRefreshInterval;
        

        /// <summary>
        /// Creates a new instance of a management service configuration object.
        /// </summary>
        public ManagementServiceConfig()
        {
            guid = Guid.NewGuid();
            StatusCacheDir = "StatusCache\\ManagementService\\";
            sqlQueryTimeout = 120; //two minutes
            smtpSettings = new SmtpNotificationSettings();
            notifyToWindowsEventLog = false;
            policyRefreshInterval = DefaultPolicyRefreshInterval;
        }

        /// <summary>
        /// Create a new service config object that is a copy of <paramref name="original"/>.
        /// </summary>
        /// <param name="original"></param>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            MessageId = "0", Justification = "original is already checked .CopyTo()")]
        private ManagementServiceConfig(ManagementServiceConfig original)
        {
            // Copies the inherited state first. Because this is an instance call on original, a
            // null original throws before any field here is touched.
            original.CopyTo(this);
            serverInstance = original.serverInstance;
            databaseName = original.databaseName;
            securityModel = original.securityModel;
            sqlUsername = original.sqlUsername;
            sqlPassword = original.sqlPassword;
            sqlQueryTimeout = original.sqlQueryTimeout;
            // The copy receives a new Guid rather than the original's, so Guid always differs
            // between an instance and its Copy().
            guid = Guid.NewGuid();
            // Copying the SMTP settings keeps changes made through the copy's SmtpSettings from
            // reaching the original.
            smtpSettings = original.smtpSettings.Copy();
            notifyToWindowsEventLog = original.notifyToWindowsEventLog;
            policyRefreshInterval = original.policyRefreshInterval;
        }

        public Guid Guid
        {
            get { return guid; }
        }

        public string ServerInstance
        {
            get { return serverInstance; }
            set { serverInstance = value; }
        }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public SecurityModel SecurityModel
        {
            get { return securityModel; }
            set { securityModel = value; }
        }

        public string SqlUsername
        {
            get { return sqlUsername; }
            set { sqlUsername = value; }
        }

        public string SqlPassword
        {
            get
            {

                // A stored null and a stored empty string both read back as null, never as an
                // empty string.
                return string.IsNullOrEmpty(sqlPassword) ? null : EncryptionHelper.QuickDecrypt(sqlPassword);
            }
            set
            {
                // Null and empty input both clear the stored password to null.
                if (!string.IsNullOrEmpty(value))
                    sqlPassword = EncryptionHelper.QuickEncrypt(value, false);
                else
                    sqlPassword = null;
            }
        }

        /// <summary>
        /// Returns the encrypted SQL password.  This method is great for testing purposes to make
        /// sure that the SQL password is encrypted
        /// </summary>
        /// <returns></returns>
        internal string SqlPasswordEncrypted
        {
            // Reads and writes the stored ciphertext with no encryption or decryption step.
            get { return this.sqlPassword; }
            set { this.sqlPassword = value; }
        }

        public int SqlQueryTimeout
        {
            get { return sqlQueryTimeout; }
            set { sqlQueryTimeout = value; }
        }

        public SmtpNotificationSettings SmtpSettings
        {
            get { return smtpSettings; }
            set
            {
                // Rejecting null lets ToString and the copy constructor dereference smtpSettings
                // without a null test.
                ArgumentHelper.AssertNotNull(value, "SmtpSettings");
                smtpSettings = value;
            }
        }

        public bool NotifyWindowsEventLog
        {
            get { return notifyToWindowsEventLog; }
            set { notifyToWindowsEventLog = value; }
        }

        public int PolicyRefreshInterval
        {
            get
            {
                // A stored zero is the unset value and reads as 60 seconds. A stored value below
                // 15 reads as 15.
                if (policyRefreshInterval == 0)
                    return DefaultPolicyRefreshInterval;
                if (policyRefreshInterval < 15) //minimum 15 seconds
                    return 15;
                return policyRefreshInterval;
            }
            set
            {
                // Clamps to the range 15 to 300. For example, 10 is stored as 15, 600 as 300, and
                // 0 as 15, so this setter never stores the zero that the getter treats as unset.
                policyRefreshInterval = Math.Min(Math.Max(value, 15), 300); //between 15 seconds and 5 minutes
            }
        }

        public ManagementServiceConfig Copy()
        {
            return new ManagementServiceConfig(this);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the username test applies only when
        /// securityModel is User. On failure, connectionInfo is null.
        /// </summary>
        public bool TryGetRepositoryConnectionInfo(out SqlServerConnectionInfo connectionInfo)
        {
            //do not allow connection if any of the conditions exist: 
            // * serverInstance is null/empty
            // * databaseName is null/empty
            // * security model is sql server and the sqlUsername is null/empty
            if (string.IsNullOrEmpty(serverInstance) || string.IsNullOrEmpty(databaseName) || securityModel == SecurityModel.User && string.IsNullOrEmpty(sqlUsername))
            {
                connectionInfo = null;
                return false;
            }
            // A null username or password is passed as an empty string. The password is passed
            // decrypted through SqlPassword.
            connectionInfo = new SqlServerConnectionInfo(ServerInstance, DatabaseName, securityModel, SqlUsername ?? string.Empty, SqlPassword ?? string.Empty);
            return true;
        }

        /// <summary>
        /// Builds a multi-line summary. Neither password is printed, and each username appears only
        /// when its login mode is on.
        /// </summary>
        public override string ToString()
        {
            using (var text = new StringWriter())
            {
                var separator = new string('*', 80);
                var separator2 = new string('-', 80);

                text.WriteLine(separator);
                text.WriteLine("\tManagement Service Configuration Summary");
                text.WriteLine(separator2);
                text.WriteLine("\tPrevalence Flush After Command ......... {0}", PrevalenceFlushAfterCommand ? "Yes" : "No");
                text.WriteLine("\tRepository SQL Server .................. {0}", serverInstance);
                text.WriteLine("\tRepository Database .................... {0}", databaseName);
                // Any model other than Integrated is printed as SQL.
                text.WriteLine("\tRepository Connection Security Model ... {0}", securityModel == SecurityModel.Integrated ? "Integrated" : "SQL");
                if (securityModel == SecurityModel.User)
                    text.WriteLine("\tRepository Connection Username ......... {0}", sqlUsername);
                text.WriteLine("\tWindows Event Log Alerting ............. {0}", notifyToWindowsEventLog ? "Enabled" : "Disabled");
                text.WriteLine("\tSMTP Alerting .......................... {0}", smtpSettings.SmtpEnabled ? "Enabled" : "Disabled");
                if (smtpSettings.SmtpEnabled)
                {
                    text.WriteLine("\tSMTP Message Sender Name ............... {0}", smtpSettings.MessageSenderName);
                    text.WriteLine("\tSMTP Reply-To Address .................. {0}", smtpSettings.MessageReplyToAddress);
                    text.WriteLine("\tSMTP Message Priority .................. {0}", smtpSettings.MessagePriority);
                    text.WriteLine("\tSMTP Server Address .................... {0}", smtpSettings.ServerAddress);
                    text.WriteLine("\tSMTP Server Port ....................... {0}", smtpSettings.ServerPort);
                    text.WriteLine("\tSMTP SSL Encryption .................... {0}", smtpSettings.ServerSSL ? "Enabled" : "Disabled");
                    text.WriteLine("\tSMTP Authentication .................... {0}", smtpSettings.ServerAuthEnabled ? "Enabled" : "Disabled");
                    if (smtpSettings.ServerAuthEnabled)
                        text.WriteLine("\tSMTP Authentication Username ........... {0}", smtpSettings.ServerAuthUsername);
                }
                text.WriteLine(separator2);
                // The non-trusted port is printed as the configured port plus one. For example,
                // 7000 prints as 7000 (Trusted), 7001 (Non-trusted).
                text.WriteLine("\tBackup Agent TCP Port .................. {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.BackupServerTcpPort, ServicePorts.Instance.BackupServerTcpPort + 1);
                text.WriteLine("\tManagement Service TCP Port ............ {0} (Trusted), {1} (Non-trusted)", ServicePorts.Instance.ManagementServerTcpPort, (ServicePorts.Instance.ManagementServerTcpPort + 1));
                text.WriteLine(separator);
                return text.ToString();
            }
        }

        /// <summary>
        /// Runs after binary deserialization. notifyToWindowsEventLog needs no fill-in because its
        /// default, false, matches what the constructor sets.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        void OnDeserializedMethod(System.Runtime.Serialization.StreamingContext context)
        {
            if (this.guid == Guid.Empty)
                this.guid = Guid.NewGuid();
            if (this.smtpSettings == null)
                this.smtpSettings = new SmtpNotificationSettings();
            if (this.policyRefreshInterval == 0)
                this.policyRefreshInterval = ManagementServiceConfig.DefaultPolicyRefreshInterval;
        }
    }
}
