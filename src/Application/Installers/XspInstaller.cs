/*
 * Installs, removes and inspects the SQLsafe extended stored procedures on the SQL Server
 * instances of one host, and defines the event argument types that callers use to answer installer
 * prompts. Each public XspInstaller operation clears Messages, builds a fresh State and passes an
 * ordered array of task methods to ExecuteTasks, wrapping any failure it reports in an
 * InvalidOperationException. The tasks hand data forward through State: the server list is
 * discovered or given, then pruned by verification and path analysis, and each kept ServerInfo
 * gains its version, BINN path and UNC prefix. Per-instance problems are collected as text in
 * Messages rather than failing the run. SQL authentication errors raise SqlAuthRequest so a
 * subscriber can supply new credentials before a retry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Melretro.SQLsafe.Shared.Service.Backup;
using Microsoft.Win32;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// Special exception class for signalling that an installer has been manually aborted.
    /// </summary>
    /// <remarks>
    ///  This class was originally created so that any class that implements methods related to installers
    /// can throw this exception to avoid treating a UI cancellation as an actual failure.
    /// </remarks>
    public sealed class InstallerAbortedException : Exception
    {
        /// <summary>
        /// Construct a new instance.
        /// </summary>
        /// <param name="message">
        /// The exception message.
        /// </param>
        /// <param name="complete">
        /// Indicate whether the installer was able to perform a roll-back operation.
        /// </param>
        public InstallerAbortedException(string message, bool complete) : base(message)
        {
            Complete = complete;
        }

        /// <summary>
        /// Gets a flag signaling if the abort task was able to roll back all installer actions.
        /// </summary>
        public bool Complete { get; private set; }

    }

    /// <summary>
    /// Carries a CPU family request to a subscriber, which fills CpuFamily or sets Cancel; Cancel
    /// starts false and CpuFamily starts at the enum's default value.
    /// </summary>
    public class InstallerCpuFamilyRequestEventArgs : EventArgs
    {
        private WmiHelper.CpuFamily _family;
        private bool _cancel;

        public InstallerCpuFamilyRequestEventArgs()
        {
            _cancel = false;
        }

        public WmiHelper.CpuFamily CpuFamily
        {
            get { return _family; }
            set { _family = value; }
        }

        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }
    }

    /// <summary>
    /// Event argument for installer messages
    /// </summary>
    public sealed class InstallerEventArgs : EventArgs
    {
        private readonly string _message;
        private readonly bool _noAbort;
        private readonly object _data;

        /// <summary>
        /// Initialize a new instance
        /// </summary>
        /// <param name="message">Message text.</param>
        /// <param name="noAbort">Indicates that the event should not signal an abort request.</param>
        public InstallerEventArgs(string message, bool noAbort) : this(message, noAbort, null) { }

        /// <summary>
        /// Initialize a new instance
        /// </summary>
        /// <param name="message">Message text.</param>
        /// <param name="noAbort">Indicates that the event should not signal an abort request.</param>
        /// <param name="data">Any additional object needed.  May be null.</param>
        public InstallerEventArgs(string message, bool noAbort, object data)
        {
            // A null message is rejected here, so Message is never null; noAbort and data are
            // stored as given, and data may be null.
            if (message == null)
                throw new ArgumentNullException("message");

            _message = message;
            _noAbort = noAbort;
            _data = data;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Gets a reference to an object passed in from a calling class.
        /// </summary>
        public object Data
        {
            get { return _data; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="InstallerEventArgs"/> is a recoverable or unrecoverable event.
        /// </summary>
        /// <value>
        /// Ignored if 'false', otherwise a user should be given an option to cancel the installation.
        /// </value>
        public bool NoAbort
        {
            get { return _noAbort; }
        }

    }

    /// <summary>
    /// Event argument for installer progress updates
    /// </summary>
    public sealed class InstallerProgressEventArgs : EventArgs
    {
        private readonly int _percent;

        /// <summary>
        /// The percentage is stored as given with no range check, so values outside 0 to 100 pass
        /// through unchanged.
        /// </summary>
        public InstallerProgressEventArgs(int percent)
        {
            _percent = percent;
        }

        /// <summary>
        /// Gets the completion percentage.
        /// </summary>
        public int Percent
        {
            get { return _percent; }
        }

    }

    /// <summary>
    /// Event argument for installer prompts.
    /// </summary>
    /// <remarks>
    /// The subscriber sets <see cref="DialogResult"/> to the response of the prompt.
    /// </remarks>
    public class InstallerPromptEventArgs : EventArgs
    {
        private readonly string _message;
        private DialogResult _dr;
        private bool _showCancel;

        /// <summary>
        /// DialogResult starts as the value passed in, so a caller reading it after raising the
        /// event sees this value when no subscriber overwrote it; ShowCancel starts false.
        /// </summary>
        public InstallerPromptEventArgs(string message, DialogResult dialogResult)
        {
            if (message == null)
                throw new ArgumentNullException("message");

            _message = message;
            _dr = dialogResult;
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get { return _message; }
        }

        public DialogResult DialogResult
        {
            get { return _dr; }
            set { _dr = value; }
        }

        public bool ShowCancel
        {
            get { return _showCancel; }
            set { _showCancel = value; }
        }
    }

    /// <summary>
    /// Represents the event argument class for the <see cref="XspInstaller.SqlAuthRequest"/> event.
    /// </summary>
    public class InstallerSqlAuthRequestEventArgs : EventArgs
    {
        private readonly string _instanceName;
        private readonly SqlServerAuthToken _currentToken;
        private SqlServerAuthToken _newToken = null;
        private bool _cancel = false;

        /// <summary>
        /// Both the instance name and the current token are required; the replacement token starts
        /// null and Cancel starts false until a subscriber sets them.
        /// </summary>
        public InstallerSqlAuthRequestEventArgs(string instanceName,
            SqlServerAuthToken token)
        {
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(token, "token");

            _instanceName = instanceName;
            _currentToken = token;

            _newToken = null;
            _cancel = false;
        }

        public string InstanceName
        {
            get { return _instanceName; }
        }

        public SqlServerAuthToken AuthToken
        {
            get { return _currentToken; }
        }

        public SqlServerAuthToken NewAuthToken
        {
            get { return _newToken; }
            set
            {
                // A null replacement is refused, so NewAuthToken is null only if no handler
                // assigned it; OnSqlAuthRequest copies it into the installer's token whenever
                // Cancel is left false.
                ArgumentHelper.AssertNotNull(value, "NewAuthToken");
                _newToken = value;
            }
        }

        public bool Cancel
        {
            set { _cancel = value; }
            get { return _cancel; }
        }
    }

    /// <summary>
    /// Carries the current Windows identity to a subscriber, which may supply NewIdentity and
    /// Hostname or set Cancel; nothing is validated and Cancel starts false.
    /// </summary>
    public class InstallerWindowsIdentityRequestEventArgs : EventArgs
    {
        private readonly WindowsIdentityToken _currentIdentity;
        private WindowsIdentityToken _newIdentity;
        private bool _cancel;
        private string _hostName;

        public InstallerWindowsIdentityRequestEventArgs(WindowsIdentityToken identity)
        {
            _currentIdentity = identity;
            _cancel = false;
        }

        public WindowsIdentityToken CurrentIdentity
        {
            get { return _currentIdentity; }
        }

        public WindowsIdentityToken NewIdentity
        {
            get { return _newIdentity; }
            set { _newIdentity = value; }
        }

        public bool Cancel
        {
            get { return _cancel; }
            set { _cancel = value; }
        }

        public string Hostname
        {
            get { return _hostName; }
            set { _hostName = value; }
        }
    }

    /// <summary>
    /// Represents the class that installs SQLsafe extended stored procedures to SQL Servers.
    /// </summary>
    public sealed partial class XspInstaller : InstallerBase
    {
        #region Constants

        private const string DLL_FILENAME_WITHOUT_EXT = "SQLsafe_ExtendedStoredProc";
        private const string DLL_FILENAME = "SQLsafe_ExtendedStoredProc.dll";
        private const string DLL_FILENAME_SQL7 = "SQLsafe_ExtendedStoredProc70.dll";

        /// <summary>
        /// Source file names per CPU family, chosen by GetXspDllFileName; whichever one is chosen
        /// is copied onto the server under DLL_FILENAME, so the x86 name doubles as the installed
        /// name.
        /// </summary>
        private const string DLL_X86_FILENAME = "SQLsafe_ExtendedStoredProc.dll";
        private const string DLL_X64_FILENAME = "SQLsafe_ExtendedStoredProc-x64.dll";
        private const string DLL_IA64_FILENAME = "SQLsafe_ExtendedStoredProc-ia64.dll";

        /// <summary>
        /// Formatted with the DLL name without its extension, giving DBCC
        /// SQLsafe_ExtendedStoredProc (free).
        /// </summary>
        private const string DLL_UNLOAD_COMMAND = "DBCC {0} (free)";
        /// <summary>
        /// {0} is an entry point; the existence check turns the drop into a no-op when the
        /// procedure is absent, so uninstalling or reinstalling over a partial setup does not fail
        /// on missing procedures.
        /// </summary>
        private const string PROC_DROP_CMD = "use master if exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_dropextendedproc '{0}'";
        /// <summary>
        /// {0} is the entry point and {1} the DLL name, and the not-exists guard skips procedures
        /// already registered. Example: xp_ss_backup with SQLsafe_ExtendedStoredProc.dll registers
        /// master.dbo.xp_ss_backup against that DLL.
        /// </summary>
        private const string PROC_ADD_CMD = "use master if not exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_addextendedproc '{0}', '{1}'";
        /// <summary>
        /// VerifySqlServers treats an instance as installed only when every one of these exists,
        /// and InstallXsp drops and re-adds each of them in this order.
        /// </summary>
        private readonly static string[] XSP_ENTRY_POINTS =
            new string[]
            {
                "xp_ss_backup", "xp_ss_restore", "xp_ss_verify", "xp_ss_list",
                "xp_ss_listfiles", "xp_ss_objectrestore", "xp_ss_objectlist",
                "xp_ss_browse", "xp_ss_extract", "xp_ss_restoreheaderonly",
                "xp_ss_restorefilelistonly", "xp_ss_expire", "xp_ss_delete",
                "xp_ss_restorelast", "xp_ss_instantrestore"
            };

        #endregion

        #region Private class 'ServerInfo'

        private sealed partial class ServerInfo
        {
            /// <summary>
            /// Filled in stages: IsInstalled and Version by VerifySqlServers, the BINN path and UNC
            /// prefix by AnalyzeEnvironment, XspInstanceVersion by ReadInstalledVersions and
            /// IsUpgradable by CheckUpgradability.
            /// </summary>
            public bool IsInstalled = false;

            /// <summary>
            /// The reference is fixed, but its credentials can change: OnSqlAuthRequest applies a
            /// new token to this object before a retry.
            /// </summary>
            public readonly SqlServerConnectionInfo ConnectionInfo;
            public SqlServerVersion Version;

            public string XspInstancePath;
            /// <summary>
            /// Administrative-share form of XspInstancePath, used for file copies from this
            /// machine; for example C:\Program Files\SQL\BINN becomes \\HOST\C$\Program
            /// Files\SQL\BINN.
            /// </summary>
            public string XspInstanceUncPathPrefix;

            public Version XspInstanceVersion;
            public bool IsUpgradable = false;

            public ServerInfo(SqlServerConnectionInfo connectionInfo)
            {
                ConnectionInfo = connectionInfo;
            }
        }
        #endregion

        #region Private class 'State'

        private sealed class State
        {
            /// <summary>
            /// Shared by every task of one run. Tasks prune Servers in place, so later tasks see
            /// only the instances that earlier ones kept.
            /// </summary>
            public readonly List<ServerInfo> Servers = new List<ServerInfo>();
            /// <summary>
            /// Folder holding the DLLs to copy; InitializeEnvironment sets it only while it is
            /// still null.
            /// </summary>
            public string XspLocalPath;
            /// <summary>
            /// True for uninstall. InstallXsp then deletes the DLL and drops the procedures without
            /// re-adding them.
            /// </summary>
            public bool Delete;
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Token copied into every ServerInfo built from a server name; it starts as integrated
        /// security and is replaced when a SqlAuthRequest subscriber supplies a new token without
        /// cancelling.
        /// </summary>
        private SqlServerAuthToken _sqlAuthToken;
        /// <summary>
        /// Per-instance warnings and errors of the last operation; the worker threads in
        /// InstallXsps add to it under a lock on the list itself.
        /// </summary>
        private readonly List<string> _messages;
        #endregion

        #region Constructor

        public XspInstaller(string hostName)
            : base(hostName)
        {
            _sqlAuthToken = new SqlServerAuthToken(
                string.Empty, string.Empty, SecurityModel.Integrated);
            _messages = new List<string>();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the SQL Server authentication token.
        /// </summary>
        public SqlServerAuthToken SqlAuthToken
        {
            get { return _sqlAuthToken; }
            set
            {
                // Null is refused because each new ServerInfo takes this token as its credentials.
                if (value == null)
                    throw new ArgumentNullException("SqlAuthToken");

                _sqlAuthToken = value;
            }
        }

        /// <summary>
        /// Gets the installer's messages.
        /// </summary>
        public IList<string> Messages { get { return _messages; } }

        #endregion
        
        #region Public Events

        public event EventHandler<InstallerSqlAuthRequestEventArgs> SqlAuthRequest;

        #endregion
        #region Private event methods

        /// <summary>
        /// Returns false without asking anyone when there are no subscribers. Otherwise it raises
        /// the event synchronously, keeps the subscriber's token as the installer default unless
        /// cancelled, and returns true when not cancelled; result can still be null if the
        /// subscriber set neither a token nor Cancel.
        /// </summary>
        private bool OnSqlAuthRequest(string instanceName,
            SqlServerAuthToken token,
           out SqlServerAuthToken result)
        {
            ArgumentHelper.AssertNotNullOrEmpty(instanceName, "instanceName");
            ArgumentHelper.AssertNotNull(token, "token");

            if (SqlAuthRequest == null)
            {
                result = null;
                return false;
            }

            InstallerSqlAuthRequestEventArgs args =
                new InstallerSqlAuthRequestEventArgs(instanceName, token);
            SqlAuthRequest(this, args);

            if (!args.Cancel)
                _sqlAuthToken = args.NewAuthToken;

            result = args.NewAuthToken;
            return !args.Cancel;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Install XSPs on all SQL Server instances of <see cref="InstallerBase.HostName"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="InstallerAbortedException"/>
        public override void Install()
        {
            _messages.Clear();

            State state = new State();

            // Order matters because each task reads what the earlier ones stored in state: the
            // agent check, the local source folder, discovery of every instance, verification,
            // BINN path lookup, then copy and registration.
            InstallTask<State>[] tasks = new InstallTask<State>[]
            {
                EnsureAgentIsInstalled,
                InitializeEnvironment,
                EnumerateSqlServers,
                VerifySqlServers,
                AnalyzeEnvironment,
                InstallXsps
            };

            Exception taskException;
            // The wrapping exception keeps the task's exception as InnerException and appends its
            // message to the text.
            if (!ExecuteTasks(state, tasks, out taskException))
            {
                throw new InvalidOperationException(
                    string.Format("Could not install extended stored procedures to {0}.\n\n{1}",
                                  HostName, taskException.Message), taskException);
            }
        }

        /// <summary>
        /// Uninstall XSPs on all SQL Server instances of <see cref="InstallerBase.HostName"/>.
        /// </summary>
        /// <exception cref="InvalidOperationException"/>
        /// <exception cref="InstallerAbortedException"/>
        public void Uninstall()
        {
            _messages.Clear();

            State state = new State();
            // Delete switches InstallXsps to removal; the task list leaves out the agent check, so
            // uninstall does not require the agent to be detected.
            state.Delete = true;

            InstallTask<State>[] tasks = new InstallTask<State>[]
            {
                InitializeEnvironment,
                EnumerateSqlServers,
                VerifySqlServers,
                AnalyzeEnvironment,
                InstallXsps
            };

            Exception taskException;
            if (!ExecuteTasks(state, tasks, out taskException))
            {
                throw new InvalidOperationException(
                    string.Format("Could not uninstall extended stored procedures on {0}.\n\n{1}",
                                  HostName, taskException.Message), taskException);
            }
        }

        /// <summary>
        /// Install the XSP to SQL server instance <paramref name="sqlServerName"/>.
        /// </summary>
        public void Install(string sqlServerName)
        {
            _messages.Clear();

            State state = new State();
            // Seeding Servers with one instance limits this overload to that instance; the
            // discovery task is left out, and EnumerateSqlServers skips a non-empty list anyway.
            state.Servers.Add(new ServerInfo(new SqlServerConnectionInfo(
                new SqlServerDatabaseToken(sqlServerName, "master"), this._sqlAuthToken)));

            InstallTask<State>[] tasks = new InstallTask<State>[]
            {
                EnsureAgentIsInstalled,
                InitializeEnvironment,
                VerifySqlServers,
                AnalyzeEnvironment,
                InstallXsps
            };

            Exception taskException;
            if (!ExecuteTasks(state, tasks, out taskException))
            {
                throw new InvalidOperationException(
                    string.Format("Could not install extended stored procedures to {0}.\n\n{1}",
                                  HostName, taskException.Message), taskException);
            }
        }

        public void Uninstall(string sqlServerName)
        {
            _messages.Clear();

            State state = new State();
            state.Delete = true;
            // Same single-instance setup as Install(string), with Delete set and without the agent
            // check.
            state.Servers.Add(new ServerInfo(new SqlServerConnectionInfo(
                new SqlServerDatabaseToken(sqlServerName, "master"), this._sqlAuthToken)));

            InstallTask<State>[] tasks = new InstallTask<State>[]
            {
                InitializeEnvironment,
                VerifySqlServers,
                AnalyzeEnvironment,
                InstallXsps,
            };

            Exception taskException;
            if (!ExecuteTasks(state, tasks, out taskException))
            {
                throw new InvalidOperationException(
                    string.Format("Could not uninstall extended stored procedures on {0}.\n\n{1}",
                                  HostName, taskException.Message), taskException);
            }
        }

        public bool IsInstalled(string sqlServerName)
        {
            _messages.Clear();

            State state = new State();
            state.Servers.Add(new ServerInfo(new SqlServerConnectionInfo(
                new SqlServerDatabaseToken(sqlServerName, "master"), this._sqlAuthToken)));

            bool result = true;
            // Only verification runs: it connects, checks every entry point and reads the version,
            // without touching any files.
            InstallTask<State>[] tasks =
                new InstallTask<State>[] { VerifySqlServers, };

            Exception taskException;
            if (!ExecuteTasks(state, tasks, out taskException))
            {
                throw new InvalidOperationException(
                    string.Format("Error connecting to {0}.\n\n{1}",
                                  HostName, taskException.Message), taskException);
            }

            // VerifySqlServers removes an instance it could not contact, could not read the
            // version of, or found to be Desktop Edition, so an empty list yields false rather
            // than an error.
            if (state.Servers.Count <= 0)
                result = false;
            else
                result = state.Servers[0].IsInstalled;
            return result;
        }

        public bool IsUpgradable(string sqlServerName)
        {
            Version installedVersion;
            return IsUpgradable(sqlServerName, out installedVersion);
        }

        public bool IsUpgradable(string sqlServerName, out Version installedVersion)
        {
            _messages.Clear();

            State state = new State();
            ServerInfo info = new ServerInfo(new SqlServerConnectionInfo(
                new SqlServerDatabaseToken(sqlServerName, "master"), this._sqlAuthToken));
            state.Servers.Add(info);

            bool result = false;
            // ReadInstalledVersions needs the BINN path from AnalyzeEnvironment, and
            // CheckUpgradability needs the version from VerifySqlServers to pick the local DLL.
            InstallTask<State>[] tasks = new InstallTask<State>[]
            {
                InitializeEnvironment,
                VerifySqlServers,
                AnalyzeEnvironment,
                ReadInstalledVersions,
                CheckUpgradability
            };

            Exception taskException;
            if (!ExecuteTasks(state, tasks, out taskException))
            {
                throw new InvalidOperationException(
                    string.Format("Error connecting to {0}.\n\n{1}",
                                  HostName, taskException.Message), taskException);
            }

            // Read from info even if verification removed it from the list; when no installed
            // version was read, 0.0 is returned.
            installedVersion = info.XspInstanceVersion ?? new Version(0, 0);

            if (state.Servers.Count <= 0)
                result = false;
            else
                result = state.Servers[0].IsUpgradable;
            return result;
        }
        #endregion

        #region Private install methods

        #region Initialize, Enumerate, Verify, Analyze

        /// <summary>
        /// Uses the application's base folder as the DLL source and keeps a value that is already
        /// set. A missing folder is reported through ex rather than thrown.
        /// </summary>
        private static bool InitializeEnvironment(State state,
            out Exception ex)
        {
            try
            {
                if (state.XspLocalPath == null)
                {
                    string localSource = AppDomain.CurrentDomain.BaseDirectory;
                    if (!Directory.Exists(localSource))
                        throw new InvalidOperationException(
                            string.Format(
                                "The local installation source, \"{0}\" does not exist.",
                                localSource));
                    state.XspLocalPath = localSource;
                }
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
        }

        private bool EnumerateSqlServers(State state,
            out Exception ex)
        {
            try
            {
                // Runs only when no server was seeded, so single-instance operations skip
                // discovery.
                if (state.Servers.Count == 0)
                {
                    OnStatusChanged("Enumerating SQL Server Instances");

                    //Read the SQL server names.
                    List<string> instanceNames = new List<string>();

                    // The registry view is decided once: an x64 or ia64 host sets Use64BitRegistry
                    // to true, other families leave it unset, and a value already present is not
                    // recomputed.
                    if (!wmi.Use64BitRegistry.HasValue)
                    {
                        WmiHelper.CpuFamily family = wmi.GetWindowsCpuFamily(HostName);
                        if (family == WmiHelper.CpuFamily.x64 || family == WmiHelper.CpuFamily.ia64)
                        {
                            wmi.Use64BitRegistry = true;
                        }
                    }

                    //'InstalledInstances' contains only 'named' instances
                    string[] names = wmi.GetRegistryMultiStringValue(
                        HostName, RegistryHive.LocalMachine,
                        @"SOFTWARE\Microsoft\Microsoft SQL Server", "InstalledInstances");
                    // Both the native key and the Wow6432Node key are read and their names merged.
                    if (names != null)
                        instanceNames.AddRange(names);

                    names = wmi.GetRegistryMultiStringValue(
                        HostName, RegistryHive.LocalMachine,
                        @"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server", "InstalledInstances");
                    if (names != null)
                        instanceNames.AddRange(names);

                    //If there are no 'named' instances, look for the 'default' instance.
                    if (instanceNames.Count == 0)
                    {
                        // The default instance is detected by a non-empty SQLPath under the
                        // MSSQLServer setup key, checking the native view first and then the
                        // Wow6432Node view.
                        string s = wmi.GetRegistryStringValue(HostName,
                            RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\MSSQLServer\Setup", "SQLPath");
                        if (s != null && s.Length > 0)
                            instanceNames.Add("MSSQLSERVER");
                        else
                        {
                            s = wmi.GetRegistryStringValue(HostName,
                                RegistryHive.LocalMachine, @"SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup", "SQLPath");
                            if (s != null && s.Length > 0)
                                instanceNames.Add("MSSQLSERVER");
                        }
                    }

                    // Finding no instance fails the whole run, unlike verification problems, which
                    // only drop one instance.
                    if (instanceNames.Count == 0)
                        throw new InvalidOperationException(
                            string.Format("No SQL Server instances exist on {0}.", HostName));

                    //With the names, add the server names.
                    for (int n = 0; n < instanceNames.Count; n++)
                    {
                        // MSSQLSERVER, compared case-insensitively, maps to the bare host name and
                        // any other name to host\instance. Example: on host DBHOST, the names
                        // MSSQLSERVER and SALES give DBHOST and DBHOST\SALES.
                        string currInstanceName =
                            (string.Compare(instanceNames[n], "MSSQLSERVER", true) == 0)
                            ? HostName : string.Format("{0}\\{1}", HostName, instanceNames[n]);

                        //Add the XSP installation info
                        state.Servers.Add(new ServerInfo(
                            new SqlServerConnectionInfo(
                                new SqlServerDatabaseToken(currInstanceName, "master"),
                                    this._sqlAuthToken)));
                    }
                }
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
        }

        private bool VerifySqlServers(State state,
            out Exception ex)
        {
            int n;
            try
            {
                OnStatusChanged("Verifying SQL Server Instances");
                // Each instance is checked in a retry loop: an authentication SqlException asks
                // SqlAuthRequest for new credentials and tries again, and any other failure ends
                // the loop with a message.
                for (n = 0; n < state.Servers.Count; n++)
                {
                    ServerInfo inf = state.Servers[n];
                    string name = inf.ConnectionInfo.InstanceName;

                    string message = null;
                    for(;;)
                    {
                        try
                        {
                            //Verify that the xp's don't already exist
                            bool xspInstalled = true;
                            // Stops at the first missing entry point, so xspInstalled stays true
                            // only when all entry points exist.
                            foreach (string xspEntryPoint in XSP_ENTRY_POINTS)
                            {
                                xspInstalled &= SqlServerHelper.ExtendedStoredProcedureExists(
                                    inf.ConnectionInfo, xspEntryPoint);

                                if (!xspInstalled)
                                    break;
                            }

                            //Read version
                            if (!SqlServerVersion.TryRead(name, inf.ConnectionInfo.GetAuthToken(), out inf.Version))
                            {
                                message = string.Format(
                                    "Could not read version of {0}.", name);
                            }
                            else
                            {
                                //Skip the Desktop Edition
                                if (inf.Version.EditionType == SqlServerEditionType.Desktop)
                                {
                                    message = string.Format(
                                        "Could not configure extended stored procedures " +
                                        "on {0} because it is a Desktop Edition of SQL Server.", name);
                                }
                            }

                            // IsInstalled is recorded only for an instance that is kept.
                            if (message == null)
                                inf.IsInstalled = xspInstalled;
                            break;
                        }
                        catch (Exception eCaught)
                        {
                            // A retry happens only for an authentication error that a subscriber
                            // accepted; with no subscribers OnSqlAuthRequest returns false, and
                            // the instance is dropped with the contact-failure message.
                            if (eCaught is SqlException &&
                                SqlServerHelper.IsAuthException((SqlException)eCaught) &&
                                OnSqlAuthRequest(inf.ConnectionInfo))
                                continue;//Request new auth token and retry

                            message = string.Format(
                                "Could not configure extended stored procedures on {0} " +
                                "because the server could not be contacted.  {1}",
                                name, eCaught.Message);
                            break;
                        }
                    }

                    //If the version was not read or the server could not be contacted,
                    //or if its a desktop edition, skip it. Else, put it in the list.
                    if (message != null)
                    {
                        _messages.Add(message);
                        Logger.ErrorEvent(Logger.EventID.ERROR, message);
                        // Removing at n and then decrementing makes the loop revisit index n,
                        // which now holds the next instance. For example, removing index 1 of
                        // three moves the old index 2 to 1, and that one is checked next.
                        state.Servers.RemoveAt(n--);
                    }
                }

                // Per-instance failures are caught inside the loop and do not fail this task.
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
        }

        private bool AnalyzeEnvironment(State state,
            out Exception ex)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");
                // Repeats the CPU-family check because single-instance operations skip
                // EnumerateSqlServers, where it also happens.
                if (!wmi.Use64BitRegistry.HasValue)
                {
                    WmiHelper.CpuFamily family = wmi.GetWindowsCpuFamily(HostName);
                    if (family == WmiHelper.CpuFamily.x64 || family == WmiHelper.CpuFamily.ia64)
                    {
                        wmi.Use64BitRegistry = true;
                    }
                }

                //Get the SQL server installation path and
                //build the path used to copy the dll to.
                //Assume that the server can be contacted.
                for (int n = 0; n < state.Servers.Count; n++)
                {
                    ServerInfo info = state.Servers[n];

                    //	For a named instance:
                    //		HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Microsoft SQL Server\InstanceName\Setup
                    //	For default instance
                    //		HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\MSSQLServer

                    string path = info.UsesDefaultInstanceName()
                        ? @"SOFTWARE\Microsoft\MSSQLServer\{0}"
                        : string.Format(@"SOFTWARE\Microsoft\Microsoft SQL Server\{0}\{1}",
                            SqlServerHelper.GetInstanceName(info.ConnectionInfo.InstanceName), @"{0}");

                    // For a named instance the inner Format inserts a literal {0}, leaving a
                    // template that this Format fills with Setup. If GetInstanceName yields SALES,
                    // the key is SOFTWARE\Microsoft\Microsoft SQL Server\SALES\Setup; for the
                    // default instance it is SOFTWARE\Microsoft\MSSQLServer\Setup.
                    string sqlPath = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                            string.Format(path, "Setup"), "SQLPath");

                    if (sqlPath == null)
                    {
                        // Falls back to the 32-bit registry view by inserting Wow6432Node, for
                        // example SOFTWARE\Wow6432Node\Microsoft\MSSQLServer\Setup.
                        path = path.Replace(@"SOFTWARE\Microsoft", @"SOFTWARE\Wow6432Node\Microsoft");
                        sqlPath = wmi.GetRegistryStringValue(HostName, RegistryHive.LocalMachine,
                                string.Format(path, "Setup"), "SQLPath");
                    }

                    // An instance whose path is found in neither view is dropped with a warning
                    // rather than failing the task.
                    if (sqlPath == null)
                    {
                        string message = string.Format(
                            "Could not install XSP to {0} because it's " +
                            "installation location cannot be determined.", info.ConnectionInfo.InstanceName);
                        _messages.Add(message);
                        Logger.Warn(message);
                        state.Servers.RemoveAt(n--);
                        continue;
                    }

                    // The DLL goes into the instance's BINN folder, and swapping the colon for a
                    // dollar sign builds an administrative share path: C:\MSSQL becomes
                    // \\DBHOST\C$\MSSQL\BINN.
                    info.XspInstancePath = string.Format(@"{0}\BINN", sqlPath);
                    info.XspInstanceUncPathPrefix = string.Format(
                        @"\\{0}\{1}", HostName, info.XspInstancePath.Replace(":", "$"));

                }
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
        }
        #endregion

        #region Copying, Extended Proc Setup

        /// <summary>
        /// One thread per server, each given its index into state.Servers. The list must not change
        /// while they run.
        /// </summary>
        private bool InstallXsps(State state, out Exception ex)
        {
            //Track the threads in this variable incase any are running when an exception
            //occurs, the threads will be terminated after the try/catch block.
            List<Thread> threads = new List<Thread>();
            try
            {
                OnStatusChanged(string.Format("{0} SQLsafe Agent Extended Stored Procedures",
                                              (state.Delete ? "Uninstalling" : "Installing")), true);

                //Thread entry point
                ParameterizedThreadStart tts = null;

                // Starts one thread per kept instance and passes each its index as the start
                // argument; the delegate is built once and shared because only the index differs.
                for (int n = 0; n < state.Servers.Count; n++)
                {
                    if (tts == null)
                        tts = new ParameterizedThreadStart(
                            delegate(object obj)
                                {
                                    try
                                    {
                                        // A thread's exception is recorded in Messages and logged
                                        // instead of propagating, so a failed instance does not
                                        // make this task return false.
                                        InstallXsp(state, (int)obj);
                                    }
                                    catch (Exception exThread)
                                    {
                                        lock (_messages) _messages.Add(exThread.Message);
                                        Logger.Error(exThread.Message, exThread);
                                    }
                                });
                    //Queue the task and add it to our thread list for tracking
                    Thread thread = new Thread(tts);
                    threads.Add(thread);
                    thread.Start(n);
                }

                //Wait on all threads to complete
                while (threads.Count > 0)
                {
                    // Polls every 100 ms and drops stopped threads until none remain, blocking the
                    // calling thread for the whole operation.
                    for (int i = 0; i < threads.Count; i++)
                    {
                        if (threads[i].ThreadState == System.Threading.ThreadState.Stopped)
                            threads.RemoveAt(i);
                    }

                    //Wait 100MS before checking again
                    Thread.Sleep(100);
                }
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
            finally
            {
                // The list is non-empty here only when an exception left the wait loop; any thread
                // still alive is then aborted.
                if (threads.Count > 0)
                {
                    //Terminate all threads
                    foreach (Thread th in threads)
                        if (th.IsAlive) th.Abort();
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread for one instance. It checks the BINN folder, asks SQL Server to
        /// release the DLL, copies or deletes the file over the share, then drops the procedures
        /// and, for installs, re-adds them. Each failure adds a message and returns, so the later
        /// steps are not done for that instance.
        /// </summary>
        private void InstallXsp(State state, int index)
        {
            ServerInfo info = state.Servers[index];

            // The connection opens before any file work, so an unreachable instance fails here,
            // and the thread delegate in InstallXsps catches the exception.
            using (SqlConnection connection = SqlServerHelper.OpenConnection(info.ConnectionInfo))
            {
                //Bail
                string errorMessage;
                // The check uses the local path on HostName, while the message shows the UNC form.
                if (!wmi.DirectoryExists(HostName, info.XspInstancePath))
                {
                    errorMessage = string.Format("The installation of {0} appears to be damaged, the folder '{1}' does not exist.", info.ConnectionInfo.InstanceName, info.XspInstanceUncPathPrefix);
                    lock (_messages) _messages.Add(errorMessage);
                    Logger.Error(errorMessage);
                    return;
                }

                //We must unload the XSP from memory or we'll never be able to copy the new XSP into the installation directory.
                string unloadCmd;
                try
                {
                    unloadCmd = string.Format(DLL_UNLOAD_COMMAND, Path.GetFileNameWithoutExtension(DLL_FILENAME));
                    SqlServerHelper.ExecuteNonQuery(connection, unloadCmd);
                }
                catch (Exception ex)
                {
                    //It could be that the SQL Server account isn't SA and therefore isn't authorized to unload
                    //an XSP.  Its also possible that the dll doesn't exist in memory. If it is still loaded,
                    //the copy of the dll will fail so we will catch it.
                    Logger.Error(string.Format("Failed to unload XSP from memory on {0}.\n\nReason: {1}", info.ConnectionInfo.InstanceName, ex.Message), ex);
                }

                // The source file depends on version and CPU, but the target is always
                // DLL_FILENAME, so the registered DLL name stays the same for every variant. For
                // example, a 64-bit SQL Server 2008 gets SQLsafe_ExtendedStoredProc-x64.dll copied
                // as SQLsafe_ExtendedStoredProc.dll. An unsupported version or CPU throws here,
                // and the thread delegate records it.
                string localDllName = GetXspDllFileName(info.Version);
                string localDllPath = Path.Combine(state.XspLocalPath, localDllName);
                string uncDllPath = Path.Combine(info.XspInstanceUncPathPrefix, DLL_FILENAME);

                try
                {
                    // Makes up to five tries one second apart and retries only IOException, such
                    // as a file still in use. The fifth failure, or any other exception, reaches
                    // the outer catch, which reports the failure and returns before the procedures
                    // are touched.
                    for (int attempts = 1; attempts <= 5; attempts++)
                    {
                        try
                        {
                            if (state.Delete)
                            {
                                File.Delete(uncDllPath);
                            }
                            else
                            {
                                // Overwrite is allowed so an upgrade replaces the existing DLL.
                                File.Copy(localDllPath, uncDllPath, true);
                            }
                            break;
                        }
                        catch (IOException ioEx)
                        {
                            if (attempts == 5) throw;
                            Logger.DebugFormat(@"Error occured while servicing XSP DLL ""{0}"".  {1}.  Another attempt will be made in 1 second.", uncDllPath, ioEx.Message);
                            Thread.Sleep(1000);
                        }
                    }
                }
                catch (Exception ex)
                {
                    string message = string.Format(
                                            "Could not copy {0} to '{1}' because: {2}",
                                            DLL_FILENAME, info.XspInstanceUncPathPrefix, ex.Message);
                    lock (_messages) _messages.Add(message);
                    Logger.Error(message, ex);
                    return;
                }

                // Loops only to retry after new credentials; every other outcome breaks out of the
                // loop or returns.
                while (true)
                {
                    try
                    {
                        // Reopens the connection after a credential change closed it.
                        if (connection.State != ConnectionState.Open)
                            connection.Open();

                        //Drop the existing extended stored procedures
                        foreach (string entryPoint in XSP_ENTRY_POINTS)
                        {
                            // Dropping first, for installs as well as uninstalls, makes the add
                            // step re-register every procedure against the current DLL.
                            string cmd = string.Format(PROC_DROP_CMD, entryPoint);
                            SqlServerHelper.ExecuteNonQuery(connection, cmd);
                        }

                        //Add back the extended stored procedures
                        if (!state.Delete)
                        {
                            foreach (string entryPoint in XSP_ENTRY_POINTS)
                            {
                                string cmd = string.Format(PROC_ADD_CMD, entryPoint, DLL_FILENAME);
                                SqlServerHelper.ExecuteNonQuery(connection, cmd);
                            }
                        }
                        break;
                    }
                    catch (SqlException sqlEx)
                    {
                        if (SqlServerHelper.IsAuthException(sqlEx))
                        {
                            // No subscriber, or a cancelled prompt, ends this instance with a
                            // message.
                            if (!OnSqlAuthRequest(info.ConnectionInfo))
                            {
                                errorMessage = string.Format("Could not access {0}. {1}", info.ConnectionInfo.InstanceName, sqlEx.Message);
                                lock (_messages) _messages.Add(errorMessage);
                                Logger.Error(errorMessage, sqlEx);
                                return;
                            }
                            else
                            {
                                //Reset the connection here for the new SQL auth token to apply.
                                connection.Close();
                                // The new token was applied to info.ConnectionInfo, so the rebuilt
                                // connection string carries it; the connection reopens at the top
                                // of the loop.
                                connection.ConnectionString = SqlServerHelper.BuildConnectionString(info.ConnectionInfo);
                                continue;
                            }
                        }

                        // Any other SQL error ends this instance with a message, and the file
                        // change made above stays in place.
                        errorMessage = string.Format("Could not access {0}. {1}", info.ConnectionInfo.InstanceName, sqlEx.Message);
                        lock (_messages) _messages.Add(errorMessage);
                        Logger.Error(errorMessage, sqlEx);
                        return;
                    }
                }
            }
        }

        #endregion

        #region Environment Analysis

        /// <summary>
        /// Reads the file version of the installed DLL in each BINN folder and skips instances
        /// without a path; a null result is what IsUpgradable turns into 0.0.
        /// </summary>
        private bool ReadInstalledVersions(State state, out Exception ex)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");
                //Read the version of the XSP dll installed on each server.
                for (int n = 0; n < state.Servers.Count; n++)
                {
                    ServerInfo info = state.Servers[n];
                    if (info.XspInstancePath != null)
                    {
                        string xspDllFilePathname = Path.Combine(info.XspInstancePath, DLL_FILENAME);

                        info.XspInstanceVersion = wmi.GetFileVersion(HostName, xspDllFilePathname);
                    }
                }
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
        }

        /// <summary>
        /// Reads the installed version again independently of ReadInstalledVersions and compares it
        /// with the local DLL of the same variant.
        /// </summary>
        private bool CheckUpgradability(State state, out Exception ex)
        {
            try
            {
                OnStatusChanged("Checking Upgradability");
                for (int n = 0; n < state.Servers.Count; n++)
                {
                    ServerInfo info = state.Servers[n];

                    // The local file is chosen the same way InstallXsp chooses it, so the
                    // comparison is against the DLL an install would copy; a missing local file
                    // fails the whole task.
                    string localXspFilePathname = Path.Combine(state.XspLocalPath, GetXspDllFileName(info.Version));
                    if (!File.Exists(localXspFilePathname))
                        throw new InvalidOperationException(
                            string.Format("Local XSP DLL ({0}) does not exist.",
                                          localXspFilePathname));

                    FileVersionInfo xspFileVersionInfo = FileVersionInfo.GetVersionInfo(localXspFilePathname);
                    // Builds a four-part version from the file's version resource so it can be
                    // compared with the remote one.
                    Version localXspVersion = new Version(
                        xspFileVersionInfo.FileMajorPart, xspFileVersionInfo.FileMinorPart,
                            xspFileVersionInfo.FileBuildPart, xspFileVersionInfo.FilePrivatePart);

                    string xspDllFilePathname = Path.Combine(info.XspInstancePath, DLL_FILENAME);
                    Version installedXspVersion = wmi.GetFileVersion(HostName, xspDllFilePathname);

                    info.IsUpgradable = installedXspVersion == null
                                             ? false
                                             : (installedXspVersion < localXspVersion);
                }
                ex = null;
                return true;
            }
            catch (Exception exCaught)
            {
                ex = exCaught;
                return false;
            }
        }

        #endregion

        #region Private helper methods

        /// <summary>
        /// Used by both retry loops. It raises SqlAuthRequest with the instance's current token and
        /// applies any token returned to this connection info; it returns true on acceptance even
        /// when no token was supplied.
        /// </summary>
        private bool OnSqlAuthRequest(SqlServerConnectionInfo connectionInfo)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");

            SqlServerAuthToken authToken;
            if (OnSqlAuthRequest(connectionInfo.InstanceName,
                    connectionInfo.GetAuthToken(), out authToken))
            {
                if (authToken != null)
                    connectionInfo.ApplyAuthToken(authToken);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Agent check in task form. This installer's WindowsIdentity is passed on to the check,
        /// and a missing agent fails the run with a message naming the host.
        /// </summary>
        private bool EnsureAgentIsInstalled(
           State context, out Exception exception)
        {
            OnStatusChanged("Detecting SQLsafe Backup Agent");

            //Make sure the SQLsafe backup service is installed on this host.
            BackupServiceInstaller installer = new BackupServiceInstaller(HostName, string.Empty, null);
            installer.WindowsIdentity = WindowsIdentity;

            try
            {
                // A failure inside IsInstalled, like the missing-agent case, is returned through
                // exception rather than thrown.
                if (!installer.IsInstalled())
                {
                    throw new InvalidOperationException(string.Format("SQLsafe Backup Agent must be installed on {0}.", HostName));
                }

                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }
        #endregion

        #region private methods
        /// <summary>
        /// Maps the SQL Server major version and the lowercased processor text to the source DLL.
        /// Version 7 accepts only x86 and uses the SQL 7 build, versions 8 to 11 test x86, then
        /// x64, then ia-64, and any other major version throws. Example: Major 10 with processor
        /// X64 returns SQLsafe_ExtendedStoredProc-x64.dll.
        /// </summary>
        private static string GetXspDllFileName(SqlServerVersion version)
        {
            string lowerProcessor = version.Processor.ToLower();

            switch (version.Major)
            {
                case 7:
                    if (lowerProcessor.Contains("x86"))
                        return DLL_FILENAME_SQL7;
                    else
                        throw new InvalidOperationException(
                            string.Format("Cannot install to unsupported CPU type ({0}).",
                                          version.Processor));
                case 8:
                case 9:
                case 10:
                case 11:
                    if (lowerProcessor.Contains("x86"))
                        return DLL_X86_FILENAME;
                    else if (lowerProcessor.Contains("x64"))
                        return DLL_X64_FILENAME;
                    else if (lowerProcessor.Contains("ia-64"))
                        return DLL_IA64_FILENAME;
                    else
                        throw new InvalidOperationException(
                            string.Format("Cannot install to unsupported CPU type ({0}).",
                                          version.Processor));
            }

            throw new InvalidOperationException(
                string.Format("Cannot install to unsupported SQL Server version ({0}).",
                              version));
        }
        #endregion
        #endregion
    }
}
