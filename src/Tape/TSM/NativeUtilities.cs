/*
 * Wraps the native TSM API calls for discovering the library version, loading the environment
 * options file, and opening and closing sessions. Shared static state records whether the version
 * was read and whether the options file was set up, and only when both are set are these steps
 * skipped. StartSession depends on that order: it queries the version, loads the options file,
 * pins the version structure for tsmInitEx, and then queries session details. A failed init is
 * retried once with the Unicode setting flipped, unless the message names RC137.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Reflection;
using Melretro.SQLsafe.Shared.Backup;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// Provides utility methods for working with the TSM API toolkit
    /// </summary>
    public sealed class NativeUtilities
    {
        #region Fields and Constants
        /// <summary>
        /// Serializes LoadOptionsFile so that only one thread runs the environment setup.
        /// </summary>
        private static readonly object ApiInitializationSync = new object();
        /// <summary>
        /// Guards writes to the two readiness flags and the combined read in GetApiVersionObtained.
        /// </summary>
        private static readonly object Locker = new object();
        private static bool ApiVersionObtained;
        private static bool m_blOptionsFileLoaded;
        internal static ApiVersion ApiVersion;
        #endregion

        #region Private Properties
        private static bool IsApiVersionObtained()
        {
            return ApiVersionObtained;
        }
        private static void SetApiVersionObtained(bool value)
        {
            lock (Locker)
                ApiVersionObtained = value;
        }
        private static bool IsOptionsFileLoaded()
        {
            return m_blOptionsFileLoaded;
        }
        private static void SetOptionsFileLoaded(bool value)
        {
            lock (Locker)
                m_blOptionsFileLoaded = value;
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// Returns true only when both the version query and the options file setup have succeeded,
        /// so either step on its own is not enough.
        /// </summary>
        internal static bool GetApiVersionObtained()
        {
            lock (Locker)
            {
                if (IsApiVersionObtained() && IsOptionsFileLoaded())
                    return true;
                return false;
            }
        }
        internal static ApiVersion GetApiVersion()
        {
            return ApiVersion;
        }
        #endregion

        #region Construction
        /// <summary>
        /// Writes defaults into the shared static ApiVersion, so every instance created here
        /// overwrites any version already queried.
        /// </summary>
        private NativeUtilities()
        {
            ApiVersion.release = 4;
            ApiVersion.level = 5;
            ApiVersion.subLevel = 2;
            ApiVersion.appLevel = 2;
            ApiVersion.platform = 0;
            ApiVersion.unicode = 1;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns false if the native library cannot be called or reports a version that is too
        /// old. It does not load the options file, so GetApiVersionObtained stays false after this
        /// call.
        /// </summary>
        public static bool IsTsmApiAvailable()
        {
            try
            {
                if (GetApiVersionObtained() == false)
                    QueryApiVersion(true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        internal static void QueryApiVersion()
        { 
            QueryApiVersion(false);
        }

        /// <summary>
        /// Packs the reported version into one number and compares it with the minimum. For level
        /// 5, subLevel 2, appLevel 2 and platform 0 the result is 50000 + 2000 + 200 + 0 = 52200,
        /// which just passes. The release field is not part of the number.
        /// </summary>
        private static void QueryApiVersion(bool quiet)
        {
            ApiVersion version = new ApiVersion();
            NativeHelper.QueryApiVersionEx(ref version);
            int minVersion = 52200;   
            int provVersion = 10000*version.level + 1000*version.subLevel + 100*version.appLevel + version.platform;        
            if (!quiet)
                Logger.DebugFormat("TSM Library Version {0}, Release {1}, Level {2}.{3} (Unicode: {4})", version.level, version.subLevel, version.appLevel, version.platform, version.unicode == 1 ? "Yes" : "No");
            if (provVersion < minVersion)
                throw new ProviderVersionException("TSM library tsmapi.dll version is incompatible.");

            // The stored version always has unicode set to 1, whatever the library reported, and
            // the readiness flag is set only after the minimum check passes.
            ApiVersion = version;
            ApiVersion.unicode = 1;
            SetApiVersionObtained(true);
        }

        /// <summary>
        /// Sets up the TSM API with the dsm_env.opt options file located in the directory
        /// of this assembly, creating the file if it does not exist.
        /// </summary>
        internal static void LoadOptionsFile()
        {
            lock (ApiInitializationSync)
            {
                // Checked under the lock so that concurrent callers run setup only once. If SetUp
                // throws, the flag stays false and the next call tries again.
                if (IsOptionsFileLoaded() == false)
                {
                    TsmEnvInit envInit = new TsmEnvInit();
                    envInit.release = TsmApiNativeMethods.STRUCT_VERSION_ENV_SETUP;
                    string tsmInitFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "dsm_env.opt");
                    // OpenOrCreate leaves an empty file behind if none exists. The stream is
                    // closed before the native setup reads the path.
                    FileStream fs = File.Open(tsmInitFilename, FileMode.OpenOrCreate);
                    envInit.options = tsmInitFilename;
                    fs.Close();
                    NativeHelper.SetUp(1, envInit);
                    SetOptionsFileLoaded(true);
                }
            }
        }

        internal static string GetRCMSG(short returncode, uint sessionnum)
        {
            // The native call writes the message into this 256-character buffer.
            StringBuilder msg = new StringBuilder(256);
            TsmApiNativeMethods.tsmRCMsg(sessionnum, returncode, msg);
            return msg.ToString();
        }

        /// <summary>
        /// Used when session init fails, so the half-opened session handle is terminated after its
        /// message has been read.
        /// </summary>
        internal static string GetRCMSGAndTerminate(short returncode, uint sessionnum)
        {
            StringBuilder msg = new StringBuilder(256);
            TsmApiNativeMethods.tsmRCMsg(sessionnum, returncode, msg);
            TsmApiNativeMethods.tsmTerminate(sessionnum);
            return msg.ToString();
        }
        /// <summary>
        /// Create a new session with the TSM Server.
        /// </summary>
        /// <param name="options">Collection of properties used to initialize the session.</param>
        /// <returns><see cref="TsmSessionHandle"/>.</returns>
        public static TsmSessionHandle StartSession(Hashtable options)
        {
            return StartSession(options, false);
        }

        public static TsmSessionHandle StartSession(Hashtable options, bool getSessionHandleOnly)
        {
            // preload options and verify properties unless only a session handle is needed
            if (!getSessionHandleOnly)
            {
                // This block is skipped when getSessionHandleOnly is true, so the caller must
                // already have queried the version and loaded the options file for GetApiVersion
                // to hold a real value.
                QueryApiVersion();
                if (options == null)
                    throw new SQLsafeException("Null object was passed to method.");
                LoadOptionsFile();
            }
            
            // Create and initialize a new session                        
            uint sessionHandle = 0;
            TsmInit initArgs = new TsmInit();
            TsmSetUp setupData = new TsmSetUp();
            TsmSessionInfo info = new TsmSessionInfo();
            ApiVersion version = GetApiVersion();
            // Boxing and pinning the version keeps its address fixed while the native init reads
            // it through versionPtr. It is freed in the finally block whether or not init
            // succeeds.
            GCHandle apiVersionHandle = GCHandle.Alloc(version, GCHandleType.Pinned);
            try
            {
                initArgs.version = TsmApiNativeMethods.STRUCT_VERSION_INIT_IN;
                initArgs.versionPtr = apiVersionHandle.AddrOfPinnedObject();
                initArgs.applicationType = "SQLsafe";
                initArgs.useUnicode = RegistrySettings.BackupService.TsmUseUnicode;
                initArgs.useOtherLibLocale = 0;
                initArgs.dirSepChar = 0;
                // The node and password are passed only when both are present.
                if( options[TSMOption.ClientNode]!=null && options[TSMOption.ClientOwnerPassword] != null)     
                    {
                        initArgs.clientName = options[TSMOption.ClientNode] as string;
                        initArgs.ownerPass = options[TSMOption.ClientOwnerPassword] as string;
                    }
                // Each fragment ends with a space. With a node name, a server address of srv and a
                // port of 1500, the string becomes "-passwordaccess=prompt -tcpserveraddress=srv
                // -tcpport=1500 ". Without a node name, the first append starts from null, which
                // concatenates as empty.
                if (!string.IsNullOrEmpty(initArgs.clientName))
                    initArgs.optionsString = "-passwordaccess=prompt ";        // Last space is intentionally placed at end to make it easier to test for empty string

                if (options[TSMOption.TcpServerAddress] != null)       // Default is to connect to local TSM Server
                    initArgs.optionsString = initArgs.optionsString + "-tcpserveraddress=" +  options[TSMOption.TcpServerAddress] + " ";

                if (options[TSMOption.TcpPort] != null)
                    initArgs.optionsString = initArgs.optionsString + "-tcpport=" +  options[TSMOption.TcpPort] + " ";

                if (options[TSMOption.ConfigFile] != null)
                    initArgs.optionFile = options[TSMOption.ConfigFile] as string;
                try
                {
                    NativeHelper.InitEx(ref sessionHandle, ref initArgs, ref setupData);
                }
                catch (TsmSessionInitException exInit)
                {
                    // An RC137 failure is rethrown at once with no retry.
                    if (exInit.Message.Contains("RC137"))
                        throw exInit;

                    //try again with unicode reversed to see if the correct client node and password were sent.  Save the setting if this fixes the session start
                    int newUnicode = RegistrySettings.BackupService.TsmUseUnicode == 0 ? 1 : 0;
                    Logger.Debug("NativeUtilities.StartSession: Caught TsmSessionInitException. Retrying as with TsmUseUnicode = " + newUnicode + ".  Exception message: " + exInit.Message);
                    initArgs.useUnicode = newUnicode;
                    NativeHelper.InitEx(ref sessionHandle, ref initArgs, ref setupData);
                    RegistrySettings.BackupService.TsmUseUnicode = newUnicode;
                }
            }
            finally
            {
                apiVersionHandle.Free();
            }

            // Log the session and return its handle to the caller.
            info.stVersion = TsmApiNativeMethods.STRUCT_VERSION_SESSION_INFO;
            // Runs after the pin is released, because the session handle alone identifies the
            // session from here on.
            NativeHelper.QuerySessInfo(sessionHandle, ref info);
            Logger.DebugFormat("Opened TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}) as node \"{9}\" with TSM Client Version {10}, Release {11}, Level {12}.{13}.", sessionHandle, info.serverVersion, info.serverRelease, info.serverLevel, info.serverSubLevel, info.serverHostName, info.serverTcpPort, info.commMethod, info.serverNameRaw, info.clientNode, version.level, version.subLevel, version.appLevel, version.platform);
            return new TsmSessionHandle(sessionHandle, info);
        }

        /// <summary>
        /// End the session identified by the sessionHandle
        /// </summary>
        /// <param name="sessionHandle">The session handle</param>
        public static void EndSession(TsmSessionHandle sessionHandle)
        {
            TsmSessionInfo info = sessionHandle.Info;
            // Logs the details captured when the session opened, not freshly queried ones.
            Logger.DebugFormat("Closed TSM session #{0} on TSM Server \"{8}\" Version {1}, Release {2}, Level {3}.{4} on {5}:{6} ({7}).", sessionHandle, info.serverVersion, info.serverRelease, info.serverLevel, info.serverSubLevel, info.serverHostName, info.serverTcpPort, info.commMethod, info.serverNameRaw);
            sessionHandle.Dispose();
        }

        /// <summary>
        /// Converts a TSM date structure into a DateTime object.
        /// </summary>
        /// <param name="tsmDate">TSM DATE_TIME structure.</param>
        /// <returns>DateTime structure.</returns>
        public static DateTime ConvertTsmDate(TsmDate tsmDate)
        {
            // The DateTime constructor throws ArgumentOutOfRangeException when a field is out of
            // range, for example a zero month.
            return new DateTime((int)tsmDate.year, (int)tsmDate.month, (int)tsmDate.day, (int)tsmDate.hour, (int)tsmDate.minute, (int)tsmDate.second);
        }
        #endregion
    }
}
