/*
 * Installs or upgrades the backup agent on a remote Windows host and answers related questions:
 * whether it is installed, whether it can be upgraded, and starting its service. Each public
 * method builds a fresh State and a list of InstallTask steps, then hands both to ExecuteTasks.
 * Each step reads the fields that earlier steps filled in, so the array order matters. A step
 * returns false with an exception to stop the run. Remote work goes through the wmi helper:
 * registry reads, process creation and file versions. The installer package is copied over the
 * ADMIN$ share and run with msiexec on the target.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using System.IO;
using IO = System.IO;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    public sealed partial class BackupServiceInstaller : InstallerBase
    {
        private const string UpgradeResetExec = "{0} /q:a /c:\"install /l /q\"";
        /// <summary>
        /// The msiexec command run on the target: {0} is the package path as the target sees it,
        /// and {1} is the management service host with its quotes doubled by EscapeMsiValue.
        /// REINSTALL=ALL with REINSTALLMODE=vomus reinstalls every feature over an existing copy.
        /// </summary>
        private const string UpgradeCommandLine = "msiexec /qn /i {0} REINSTALLMODE=vomus REINSTALL=ALL MANAGEMENT_SERVICE=\"{1}\"";
        /// <summary>
        /// Appended only when a service account username is given. Both values pass through Encrypt
        /// first, and ENCRYPTED=1 tells the package they are in that hex form.
        /// </summary>
        private const string UpgradeCommandLine_ExtAuthentication = " BACKUPSERVICEUSERNAME=\"{0}\" BACKUPSERVICEPASSWORD=\"{1}\" ENCRYPTED=1";
        /// <summary>
        /// Appended only when DetermineInstalledLocation found an install path, so an upgrade stays
        /// in the folder already in use.
        /// </summary>
        private const string UpgradeCommandLine_InstallDir = " INSTALLDIR=\"{0}\"";
        /// <summary>
        /// Package file names, looked up in the local source folder and copied under the same name.
        /// GetSetupFilename picks one by CPU family.
        /// </summary>
        private const string SetupFilename = "SQLsafeBackupService.msi";
        private const string SetupFilename_x64 = "SQLsafeBackupService-X64.msi";
        private const string SetupFilename_Itanium64 = "SQLsafeBackupService-IA64.msi";
        /// <summary>
        /// Windows service name, used both to detect an existing install and to start the service.
        /// </summary>
        private const string ServiceName = "SQLsafe Backup Service";

        /// <summary>
        /// Oldest Windows Installer (msi.dll) version that DetectMsiVersion accepts.
        /// </summary>
        private static readonly Version MinMsiVersion = new Version(3, 0);
        /// <summary>
        /// .NET Framework 2.0 RTM build. A registry version equal to this also needs an Increment
        /// of at least MinDotNetIncrement. Anything higher passes outright.
        /// </summary>
        private static readonly Version MinDotNetVersion = new Version(2, 0, 50727);
        /// <summary>
        /// Minimum Increment registry value under the exact 2.0.50727 key. Values below it trigger
        /// a warning prompt instead of a hard failure.
        /// </summary>
        private static readonly int MinDotNetIncrement = 1433;
        private static readonly string MinDotNetVersionName = "2.0 Service Pack 1";
        /// <summary>
        /// Version of the running assembly. Most comparisons use only its first three parts, but
        /// PushInstaller compares against all four.
        /// </summary>
        private static readonly Version InstallerVersion = Assembly.GetExecutingAssembly().GetName().Version;

        /// <summary>
        /// Repeating XOR key for Encrypt. It has 20 characters, so key positions cycle every 20
        /// input characters.
        /// </summary>
        private static readonly string encPrefix = "SQLsafeBackupService";

        /// <summary>
        /// Host passed to the package as MANAGEMENT_SERVICE.
        /// </summary>
        private readonly string ManagementServiceHostname;
        /// <summary>
        /// Optional credentials for the service. Null, or an empty username, leaves the credential
        /// properties off the command line.
        /// </summary>
        private readonly AuthToken ServiceAccount;

        /// <summary>
        /// Only stores the arguments. No remote call happens until one of the public methods runs.
        /// </summary>
        public BackupServiceInstaller(string targetHostname, string managementServiceHostname, AuthToken serviceAccount) : base(targetHostname)
        {
            ManagementServiceHostname = managementServiceHostname;
            ServiceAccount = serviceAccount;
        }

        /// <summary>
        /// Full install or upgrade pipeline: platform, conflicting older installs, current version
        /// and location, prerequisites, cluster prompt, then copy, run, verify and start.
        /// </summary>
        public override void Install()
        {
            var state = new State();
            // DetermineTargetPlatform comes first because it sets wmi.Use64BitRegistry and the CPU
            // family that later registry lookups and GetSetupFilename rely on. VerifyInstallation
            // sets state.Installed just before RestartService, so a fresh install also gets its
            // service started.
            var tasks = new[] {
                new InstallTask<State>(DetermineTargetPlatform),
                new InstallTask<State>(DetectInstalledComponents),
                new InstallTask<State>(DetectInstalledProducts),
                new InstallTask<State>(DetermineInstalledLocation),
                new InstallTask<State>(DetectInstalledVersion),
                new InstallTask<State>(VerifyTargetVersion),
                new InstallTask<State>(DetectMsiVersion),
                new InstallTask<State>(DetectDotNetVersion),
                new InstallTask<State>(DetectCluster),
                new InstallTask<State>(DetermineSourcePath),
                new InstallTask<State>(DetermineTargetPath),
                new InstallTask<State>(PushInstaller),
                new InstallTask<State>(RunInstaller),
                new InstallTask<State>(VerifyInstallation),
                new InstallTask<State>(RestartService)
            };

            Exception exception;
            // Success returns quietly. An up-to-date agent or a user cancel surfaces as
            // InstallerAbortedException and is rethrown unchanged, so callers can tell it apart
            // from real failures.
            if (ExecuteTasks(state, tasks, out exception)) { return; }

            if (exception is InstallerAbortedException) { throw exception; }
            // Every other failure is wrapped with the host name while keeping the original as the
            // inner exception.
            throw new InvalidOperationException(string.Format("Could not install to {0}.\n\n{1}", HostName, exception.Message), exception);
        }


        /// <summary>
        /// Runs only service detection. The result is whether a service with ServiceName exists on
        /// the host.
        /// </summary>
        public bool IsInstalled()
        {
            var state = new State();
            var tasks = new[] { new InstallTask<State>(DetectInstalledProducts) };

            Exception exception;
            if (ExecuteTasks(state, tasks, out exception)) { return state.Installed; }

            // An InvalidOperationException already carries a step's own message and is rethrown as
            // is. Other errors, such as connection faults, are wrapped with a "Could not connect"
            // message.
            if (exception is InvalidOperationException) { throw exception; }
            throw new InvalidOperationException(string.Format("Could not connect to {0}.\n\n{1}", HostName, exception.Message), exception);
        }

        /// <summary>
        /// Convenience overload that discards the installed version.
        /// </summary>
        public bool IsUpgradable()
        {
            Version version;
            return IsUpgradable(out version);
        }

        /// <summary>
        /// Runs just enough steps to read the installed version. True only when the agent is
        /// installed and its version is older than this installer's major.minor.build.
        /// </summary>
        public bool IsUpgradable(out Version installedVersion)
        {
            var state = new State();
            var tasks = new[] {
                new InstallTask<State>(DetermineTargetPlatform),
                new InstallTask<State>(DetectInstalledProducts),
                new InstallTask<State>(DetectInstalledVersion),
            };

            Exception exception;
            if (!ExecuteTasks(state, tasks, out exception))
            {
                if (exception is InvalidOperationException) { throw exception; }
                throw new InvalidOperationException(string.Format("Could not connect to {0}.\n\n{1}", HostName, exception.Message), exception);
            }


            // Reported as 0.0 when nothing was installed or no version value was found, so callers
            // never get null.
            installedVersion = state.Installed_Version ?? new Version(0, 0);
            Version currentVersion = new Version(InstallerVersion.Major, InstallerVersion.Minor, InstallerVersion.Build);
            if (state.Installed)
            {
                // An installed service with no readable version falls back to currentVersion.
                // currentVersion < currentVersion is false, so such a host is reported as not
                // upgradable.
                return (state.Installed_Version ?? currentVersion) < currentVersion;
            }
            else
            {
                return false;
            }
        }

       
        /// <summary>
        /// Detects the service first because RestartService does nothing unless state.Installed is
        /// true. A host without the service returns without error.
        /// </summary>
        public void StartService()
        {
            var state = new State();
            var tasks = new[] {
            	new InstallTask<State>(DetectInstalledProducts),
                new InstallTask<State>(RestartService)
            };

            Exception exception;
            if (!ExecuteTasks(state, tasks, out exception))
            {
                if (exception is InvalidOperationException) { throw exception; }
                throw new InvalidOperationException(string.Format("Could not start SQLsafe Backup Agent on {0}.\n\n{1}",
                                                        HostName, exception.Message), exception);
            }
        }
        
        /// <summary>
        /// Chooses the package to copy and run. An unknown CPU family throws, which fails
        /// PushInstaller or RunInstaller.
        /// </summary>
        private static string GetSetupFilename(State state)
        {
            // Set by DetectInstalledVersion when the version was found only under Wow6432Node. The
            // 32-bit package is then kept so the upgrade matches the existing install.
            if (state.X64Service_On_X64Machine)
            {
                return SetupFilename;
            }
            else
            {
                switch (state.CpuFamily)
                {
                    case WmiHelper.CpuFamily.x86:
                        return SetupFilename;
                    case WmiHelper.CpuFamily.ia64:
                        return SetupFilename_Itanium64;
                    case WmiHelper.CpuFamily.x64:
                        return SetupFilename_x64;
                    default:
                        throw new InvalidOperationException("Cannot install to unsupported CPU type.");
                }
            }
        }

        /// <summary>
        /// XORs each character with the next key character from encPrefix, cycling the key, then
        /// writes the result as big-endian UTF-16 in uppercase hex, four digits per character. Null
        /// or empty input is returned unchanged.
        /// </summary>
        private static string Encrypt(string stringToEncrypt)
        {
            if (stringToEncrypt == null || stringToEncrypt.Length == 0)
            {
                return stringToEncrypt;
            }
            char[] nameChars = new Char[stringToEncrypt.Length];
            int keyIndex = 0;
            for (int i = 0; i < stringToEncrypt.Length; i++)
            {
                char encChar = encPrefix[keyIndex++];
                // A character equal to its key character is left as is instead of becoming zero.
                // For example, 'A' (0x41) against key 'S' (0x53) gives 0x12, while an input 'S' in
                // the first position stays 'S' (0x0053).
                nameChars[i] = stringToEncrypt[i] == encChar ? (Char)(stringToEncrypt[i]) : (Char)(stringToEncrypt[i] ^ encChar);
                // Wrap the key index after the 20th key character.
                if (keyIndex == encPrefix.Length)
                {
                    keyIndex = 0;
                }
            }
            // Big-endian with no byte order mark, so each char gives its high byte first. 0x12
            // becomes bytes 00 12 and then "0012".
            byte[] bytes = (new System.Text.UnicodeEncoding(true, false)).GetBytes(nameChars);
            System.Text.StringBuilder hexString = new System.Text.StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                hexString.Append(bytes[i].ToString("X2"));
            }
            return hexString.ToString();
        }

        /// <summary>
        /// Doubles embedded quotes so the value can sit inside the quoted property values of the
        /// msiexec command line. Null passes through and string.Format renders it as empty.
        /// </summary>
        private static string EscapeMsiValue(string value)
        {
            return value == null ? null : value.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Wraps the Guid string constructor and turns its null, overflow and format exceptions
        /// into a false result with Guid.Empty.
        /// </summary>
        private static bool TryParseGuid(string s, out Guid result)
        {
            try
            {
                result = new Guid(s);
                return true;
            }
            catch (ArgumentNullException) { }
            catch (OverflowException) { }
            catch (FormatException) { }

            result = Guid.Empty;
            return false;
        }

        /// <summary>
        /// Collects product codes from the names of the Uninstall registry subkeys on the target.
        /// Subkeys that are not GUIDs are skipped, and a null enumeration adds nothing.
        /// </summary>
        private List<Guid> GetInstalledGuids(bool x64OnX64)
        {
            var result = new List<Guid>();
            string[] subkeys = wmi.EnumRegistryKeys(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            if (subkeys != null)
            {
                foreach (string subkey in subkeys)
                {
                    Guid guid;
                    if (TryParseGuid(subkey, out guid))
                    {
                        result.Add(guid);
                    }
                }
            }
            // On 64-bit targets the 32-bit Uninstall view is read too. A code present in both
            // views appears twice in the list.
            if (x64OnX64)
            {
                subkeys = wmi.EnumRegistryKeys(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
                if (subkeys != null)
                {
                    foreach (string subkey in subkeys)
                    {
                        Guid guid;
                        if (TryParseGuid(subkey, out guid))
                        {
                            result.Add(guid);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Sets state.Installed from the presence of the backup service. The check is skipped once
        /// Installed is already true.
        /// </summary>
        private bool DetectInstalledProducts(State state, out Exception exception)
        {
            try
            {
                // IsUpgradable and the other pipelines each start a new State, so this check runs
                // once per call.
                if (!state.Installed)
                {
                    OnStatusChanged("Detecting SQLsafe Backup Agent");

                    state.Installed = wmi.ServiceExists(HostName, ServiceName);
                }

                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                // A failed check reports not installed so later steps do not act on a stale true
                // value.
                state.Installed = false;
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Finds the installed version in up to four registry places: the agent key and then the
        /// older product key, first in the native view and then, on 64-bit machines, under
        /// Wow6432Node.
        /// </summary>
        private bool DetectInstalledVersion(State state, out Exception exception)
        {
            // Nothing installed means nothing to read, and the step still succeeds so the pipeline
            // continues.
            if (!state.Installed)
            {
                exception = null;
                return true;
            }
            try
            {
                if (state.Installed_Version == null)
                {
                    OnStatusChanged("Determining SQLsafe Backup Agent Version");
                    string version = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Melretro\\SQLsafe\\Backup Agent", "CurrentVersion");
                    if (version == null)
                    {
                        version = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Melretro\\SQLsafe", "Version");
                    }
                    // Is64BitMachine is defined on State. The Wow6432Node paths are tried only
                    // when the native view had no value.
                    if ((version == null) && state.Is64BitMachine())
                    {
                        version = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Wow6432Node\\Melretro\\SQLsafe\\Backup Agent", "CurrentVersion");
                        if (version == null)
                        {
                            version = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Wow6432Node\\Melretro\\SQLsafe", "Version");
                        }
                        // True only when the version came from the 32-bit view. GetSetupFilename
                        // then keeps the 32-bit package.
                        state.X64Service_On_X64Machine = (version != null);
                    }
                    // A value that is not a valid version string makes the Version constructor
                    // throw, which fails this step through the catch below.
                    state.Installed_Version = version != null ? new Version(version) : null;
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

        /// <summary>
        /// Reads the existing install folder, first from the native view and then from Wow6432Node
        /// on 64-bit machines. RunInstaller passes it as INSTALLDIR. A missing value leaves the
        /// location null or empty and is not an error.
        /// </summary>
        private bool DetermineInstalledLocation(State state, out Exception exception)
        {
            if (!state.Installed)
            {
                exception = null;
                return true;
            }
            try
            {
                if (String.IsNullOrEmpty(state.Installed_Location))
                {
                    OnStatusChanged("Determining SQLsafe Backup Agent Installed Location");
                    string location = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Melretro\\SQLsafe", "Install Path");
                    if (String.IsNullOrEmpty(location) && state.Is64BitMachine())
                    {
                        location = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\Wow6432Node\\Melretro\\SQLsafe", "Install Path");
                    }
                    state.Installed_Location = location;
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

        /// <summary>
        /// Refuses a local-machine target, then looks for older product installs by their uninstall
        /// product codes. For each match the user may uninstall it or stop.
        /// </summary>
        private bool DetectInstalledComponents(State state, out Exception exception)
        {
            try
            {
                // Compared case-insensitively against this machine's name, so the short local name
                // is caught. Other spellings of the local host are not compared here.
                if (HostName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("Can not deploy agent to local machine.");
                }
                OnStatusChanged("Detecting Installed SQLsafe Components");
                foreach (Guid guid in GetInstalledGuids(state.Is64BitMachine()))
                {
                    // A non-null entry means the product code belongs to a listed older product.
                    // Its name is shown in the refusal message.
                    var otherSQLsafe = SQLsafeEntry.Find(guid);
                    if (otherSQLsafe != null)
                    {
                        if (OnPromptUser(
                            "An old version of SQLsafe exists on this machine, do you want to remove it and install the agent?"))
                        {
                            uint pid;
                            // The "B" format gives the braced GUID form that msiexec /x expects.
                            if (wmi.CreateProcess(HostName, string.Format("MSIEXEC /x {0} /quiet", guid.ToString("B")), out pid))
                            {
                                OnStatusChanged("Uninstalling SQLsafe", true);
                                // Each uninstall gets five minutes. A timeout fails the whole step
                                // and no further codes are checked.
                                if (!wmi.WaitForProcessToComplete(HostName, pid, TimeSpan.FromMinutes(5)))
                                {
                                    throw new InvalidOperationException("Timeout occured while waiting for SQLsafe Backup Agent uninstallation to complete.");
                                }
                            }
                            else
                            {
                                throw new InvalidOperationException("Could not start SQLsafe Backup Agent installation.");
                            }
                        }
                        else
                        {
                            // Declining the uninstall stops the pipeline. The message names the
                            // older product found and the host.
                            throw new InvalidOperationException(
                                string.Format(
                                    "The full product installer for {0} was used to install SQLsafe on {1}."
                                        + "  While this is no longer an issue with the current SQLsafe installer, {0}'s full installer prevents Backup Agent dynamic deployment."
                                        + "\n\nTo upgrade or modify the installed components on {1}, the SQLsafe setup program must be run manually on that machine."
                                        + "\n\nWe appologize for the inconvience.",
                                    otherSQLsafe.name,
                                    HostName
                                )
                            );
                        }
                    }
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

        /// <summary>
        /// Aborts with InstallerAbortedException when the installed agent is already at or above
        /// this installer's major.minor.build. An unknown installed version lets the install
        /// proceed.
        /// </summary>
        private bool VerifyTargetVersion(State state, out Exception exception)
        {
            if (!state.Installed)
            {
                exception = null;
                return true;
            }
            try
            {
                if (state.Installed_Version != null)
                {
                    OnStatusChanged("Verifying SQLsafe Backup Agent Version");
                    // Example: installer 7.1.200.x against installed 7.1.200 aborts, while
                    // installed 7.1.199 continues.
                    if (state.Installed_Version >= new Version(InstallerVersion.Major, InstallerVersion.Minor, InstallerVersion.Build))
                    {
                        throw new InstallerAbortedException("SQLsafe Backup Agent is up to date.", true);
                    }
                }
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                // Cleared on any failure, including the up-to-date abort, so no stale version
                // stays in State.
                state.Installed_Version = null;
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Reads the file version of msi.dll in the target's system directory and fails when it is
        /// missing or older than 3.0. A version already stored in State skips the lookup.
        /// </summary>
        private bool DetectMsiVersion(State state, out Exception exception)
        {
            try
            {
                if (state.Detected_MsiVersion == null)
                {
                    OnStatusChanged("Determining Windows Installer Version");
                    string sysdir = wmi.GetSystemDirectory(HostName);
                    if (sysdir == null)
                    {
                        throw new InvalidOperationException(string.Format("Could not determine {0}'s System Directory.", HostName));
                    }
                    // Path.Combine runs locally but builds the target-side path string that the
                    // wmi call resolves on the remote host.
                    Version msiVer = wmi.GetFileVersion(HostName, IO.Path.Combine(sysdir, "msi.dll"));
                    if (msiVer == null)
                    {
                        throw new InvalidOperationException(string.Format("Could not determine version of Windows Installer on {0}.", HostName));
                    }
                    // Example: msi.dll at 2.0.x fails here, while 3.0 or 4.5 passes.
                    if (msiVer < MinMsiVersion)
                    {
                        state.Detected_MsiVersion = msiVer;
                        throw new InvalidOperationException(string.Format("Windows Installer version on {0} is not supported.  Windows Installer must be upgraded to version {1}.", HostName, MinMsiVersion));
                    }
                    state.Detected_MsiVersion = msiVer;
                }
                exception = null;
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including too old a version, leaves the field null, so a later run
                // checks again.
                state.Detected_MsiVersion = null;
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Scans the .NET Framework setup keys for a version above 2.0.50727, or exactly that
        /// version with an adequate Increment. Returns at the first acceptable key and fails only
        /// when none qualifies.
        /// </summary>
        private bool DetectDotNetVersion(State state, out Exception exception)
        {
            try
            {
                if (!state.Detected_DotNetRequirement)
                {
                    OnStatusChanged("Detecting .NET Framework");
                    var versions = wmi.EnumRegistryKeys(HostName, Microsoft.Win32.RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP");
                    if (versions != null)
                    {
                        foreach (var version in versions)
                        {
                            try
                            {
                                // A leading "v" is stripped, so "v2.0.50727" parses. Names that
                                // Version cannot parse, such as a single number or a word, throw
                                // and are skipped by the empty catch below.
                                var ver = (version.StartsWith("v") ? new Version(version.TrimStart('v')) : new Version(version));
                                // Example: "v3.5" and "v4.0.30319" pass immediately, while
                                // "v1.1.4322" is below the minimum and the loop moves on.
                                if (ver > MinDotNetVersion)
                                {
                                    state.Detected_DotNetRequirement = true;
                                    exception = null;
                                    return true;
                                }
                                else if (ver == MinDotNetVersion)
                                {
                                    state.Detected_DotNetRequirement = true;
                                    exception = null;
                                    // Reads Increment from the matching version's own subkey,
                                    // using the original key name including its "v".
                                    var increment = wmi.GetRegistryStringValue(HostName, Microsoft.Win32.RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP" + @"\" + version, "Increment");
                                    int iIncrement;
                                    // Example: Increment "1433" or higher passes. "42" prompts the
                                    // user, who may continue or cancel with
                                    // InstallerAbortedException.
                                    if (Int32.TryParse(increment, out iIncrement))
                                    {
                                        if (iIncrement >= MinDotNetIncrement)
                                        {
                                            return true;
                                        }
                                        else
                                        {
                                            if (!OnPromptUser(string.Format(
                                                "The version of Microsoft .NET Framework 2.0 installed on {1} is out of date.  It is strongly recommended that this server be upgraded to Microsoft .NET Framework {0} or later."
                                                + "\n\nDo you want to continue installing SQLsafe anyway?  You can continue installing SQLsafe and update your .NET deployment later if you like.",
                                                MinDotNetVersionName, HostName)))
                                            {
                                                exception = new InstallerAbortedException("User cancelled the installation.", false);
                                                return false;
                                            }
                                            return true;
                                        }
                                    }
                                    else
                                    {
                                        // A missing or non-numeric Increment is accepted as
                                        // meeting the requirement.
                                        state.Detected_DotNetRequirement = true;
                                        exception = null;
                                        return true;
                                    }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
                // Reached when no key qualified or the key list was null. It is an ordinary
                // InvalidOperationException, so Install wraps it with the host name.
                if (!state.Detected_DotNetRequirement)
                {
                    exception = new InvalidOperationException(string.Format(".NET Framework {0} must first be installed on {1}.", MinDotNetVersionName, HostName));
                    return false;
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

        /// <summary>
        /// Asks whether to continue when the target is a Windows cluster node. Declining returns an
        /// InstallerAbortedException so Install rethrows it as a cancel. Non-clustered hosts pass
        /// silently.
        /// </summary>
        private bool DetectCluster(State state, out Exception exception)
        {
            bool noerror = true;
            exception = null;
            try
            {
                if (!state.Detected_Clustered)
                {
                    OnStatusChanged("Detecting Cluster");
                    state.Detected_Clustered = wmi.IsClustered(HostName);

                    // Detected_Clustered is stored before the prompt. A decline leaves it true,
                    // and the failure still stops this run.
                    if (state.Detected_Clustered && !OnPromptUser(string.Format("You have chosen to remotely install the Backup Agent on the active node (computer) of a Windows cluster. To successfully deploy the Backup Agent and configure the cluster, install the Backup Agent on each cluster node and follow the deployment instructions in the online Help.  \n\nDo you want to continue installing the Backup Agent on this active node?")))
                    {
                        exception = new InstallerAbortedException("User cancelled the installation.", false);
                        noerror = false;
                    }
                }

            }
            catch (Exception ex)
            {
                exception = ex;
                noerror = false;
            }
            return noerror;
        }

        /// <summary>
        /// Uses the running application's base directory as the folder holding the package files.
        /// PushInstaller combines it with the chosen file name.
        /// </summary>
        private static bool DetermineSourcePath(State state, out Exception exception)
        {
            try
            {
                if (state.Source_Path == null)
                {
                    var dir = AppDomain.CurrentDomain.BaseDirectory;
                    if (!IO.Directory.Exists(dir))
                    {
                        throw new InvalidOperationException(string.Format("The local installation source, \"{0}\" does not exist.", dir));
                    }
                    state.Source_Path = dir;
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

        /// <summary>
        /// Sets two views of the same folder. TargetPath is the UNC path this machine copies to.
        /// ExecutionPath is that folder as a local path on the target, which the remote msiexec
        /// needs.
        /// </summary>
        private bool DetermineTargetPath(State state, out Exception exception)
        {
            try
            {
                OnStatusChanged("Analyzing Environment");
                if (state.TargetPath == null)
                {
                    // Example: host "db01" gives \\db01\ADMIN$\TEMP, which requires admin share
                    // access from this machine.
                    var targetDir = string.Format("\\\\{0}\\ADMIN$\\TEMP", HostName);
                    if (!IO.Directory.Exists(targetDir))
                    {
                        throw new InvalidOperationException(string.Format("The administrative share ADMIN$ does not exist on {0}.", HostName));
                    }
                    state.TargetPath = targetDir;
                }

                if (state.ExecutionPath == null)
                {
                    // The ADMIN$ share's local path on the target, for example a Windows folder,
                    // with TEMP appended below.
                    var sharePath = wmi.GetSharePath(HostName, "ADMIN$");
                    if (sharePath == null)
                    {
                        throw new InvalidOperationException(string.Format("The administrative share ADMIN$ does not exist on {0}.", HostName));
                    }
                    state.ExecutionPath = IO.Path.Combine(sharePath, "TEMP");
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

        /// <summary>
        /// Detects the target CPU family once, lets a handler of OnCpuFamilyRequest confirm, change
        /// or cancel it, and stores the result in State.
        /// </summary>
        private bool DetermineTargetPlatform(State state, out Exception exception)
        {
            try
            {
                if (state.CpuFamily == WmiHelper.CpuFamily.Unknown)
                {
                    OnStatusChanged("Detecting Platform");
                    var request = new InstallerCpuFamilyRequestEventArgs();
                    request.CpuFamily = wmi.GetWindowsCpuFamily(HostName);
                    // Set before the Itanium check, so the wmi helper stays in 64-bit registry
                    // mode even when the run is then aborted.
                    if (request.CpuFamily == WmiHelper.CpuFamily.ia64 || request.CpuFamily == WmiHelper.CpuFamily.x64)
                    {
                        wmi.Use64BitRegistry = true;
                    }
                    // Itanium is refused outright, so the IA64 branch of GetSetupFilename is not
                    // reached on a detected family.
                    if (request.CpuFamily == WmiHelper.CpuFamily.ia64)
                    {
                        throw new InstallerAbortedException(string.Format("SQLsafe has detected an Itanium processor on {0}.\n\nSQLsafe no longer supports installing or upgrading the Backup Agent on the Itanium platform.", HostName), false);
                    }

                    // The handler may replace request.CpuFamily. The stored value is whatever it
                    // leaves, and GetSetupFilename then picks a package by that.
                    OnCpuFamilyRequest(request);
                    if (request.Cancel)
                    {
                        throw new InstallerAbortedException("User cancelled the installation.", false);
                    }

                    state.CpuFamily = request.CpuFamily;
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

        /// <summary>
        /// Copies the chosen package from Source_Path to the target's TEMP share and marks it
        /// copied. RunInstaller acts only on that mark.
        /// </summary>
        private bool PushInstaller(State state, out Exception exception)
        {
            try
            {
                // Unlike VerifyTargetVersion this compares all four version parts, but in Install
                // that step has already aborted for any installed version at or above
                // major.minor.build.
                if (state.Installed_Version == null || state.Installed_Version < InstallerVersion)
                {
                    OnStatusChanged(string.Format("Copying SQLsafe Backup Agent Installer to {0}", HostName));
                    var setupFilename = GetSetupFilename(state);
                    var localFile = IO.Path.Combine(state.Source_Path, setupFilename);
                    var remoteFile = IO.Path.Combine(state.TargetPath, setupFilename);
                    // Overwrites any leftover copy from an earlier run.
                    IO.File.Copy(localFile, remoteFile, true);
                    state.InstallerCopied = true;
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

        /// <summary>
        /// Builds and runs the msiexec command on the target, waits up to 15 minutes, then deletes
        /// the copied package whether or not the install succeeded.
        /// </summary>
        private bool RunInstaller(State state, out Exception exception)
        {
            try
            {
                // False when PushInstaller skipped the copy, and then nothing runs.
                if (state.InstallerCopied)
                {
                    OnStatusChanged("Starting SQLsafe Backup Agent Installer");
                    var setupFilename = GetSetupFilename(state);
                    // remoteFile is the path as the target sees it and goes into the command line.
                    // localFile is the UNC path, used only for the cleanup delete.
                    var remoteFile = IO.Path.Combine(state.ExecutionPath, setupFilename);
                    var localFile = IO.Path.Combine(state.TargetPath, setupFilename);
                    // Example result: msiexec /qn /i <ADMIN$ path>\TEMP\<package>
                    // REINSTALLMODE=vomus REINSTALL=ALL MANAGEMENT_SERVICE="mgmt01", plus the
                    // optional credential and INSTALLDIR properties.
                    var cli = string.Format(UpgradeCommandLine, remoteFile, EscapeMsiValue(ManagementServiceHostname));
                    // Credentials are added only with a non-empty username. A null password
                    // becomes an empty value, because Encrypt returns null and the format renders
                    // it as empty.
                    if (ServiceAccount != null && !string.IsNullOrEmpty(ServiceAccount.Username))
                    {
                        cli += string.Format(UpgradeCommandLine_ExtAuthentication, Encrypt(ServiceAccount.Username), Encrypt(ServiceAccount.Password));
                    }
                    // Empty when nothing was installed or no install path was recorded. The
                    // package then uses its own default folder.
                    if (!string.IsNullOrEmpty(state.Installed_Location))
                    {
                        cli += string.Format(UpgradeCommandLine_InstallDir, EscapeMsiValue(state.Installed_Location));
                    }

                    try
                    {
                        uint pid;
                        if (wmi.CreateProcess(HostName, cli, out pid))
                        {
                            OnStatusChanged("Installing SQLsafe Backup Agent", true);
                            // Completion only means the process ended. Whether the install worked
                            // is checked later by VerifyInstallation.
                            if (!wmi.WaitForProcessToComplete(HostName, pid, TimeSpan.FromMinutes(15)))
                            {
                                throw new InvalidOperationException("Timeout occured while waiting for SQLsafe Backup Agent installation to complete.");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("Could not start SQLsafe Backup Agent installation.");
                        }
                    }
                    finally
                    {
                        // Delete errors are swallowed so they cannot hide the install result or an
                        // exception from the block above.
                        try
                        {
                            IO.File.Delete(localFile);
                        }
                        catch (Exception) { }
                    }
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

        /// <summary>
        /// Starts the service when it is installed but neither running nor starting, then waits up
        /// to 60 seconds for Running. Waiting past the limit throws and fails the step.
        /// </summary>
        private bool RestartService(State state, out Exception exception)
        {
            try
            {
                // When the service was not found this is a no-op success, so StartService does not
                // fail on hosts without the agent.
                if (state.Installed)
                {
                    using (var controller = new ServiceController(ServiceName, HostName))
                    {
                        if (controller.Status != ServiceControllerStatus.Running && controller.Status != ServiceControllerStatus.StartPending)
                        {
                            controller.Start();
                            controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0,0,60));
                        }
                    }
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

        /// <summary>
        /// Success means some Uninstall product code on the target is among those of the Current
        /// entry. It then marks the agent installed so RestartService starts it.
        /// </summary>
        private bool VerifyInstallation(State state, out Exception exception)
        {
            try
            {
                OnStatusChanged("Verifying SQLsafe Installation");
                foreach (Guid guid in GetInstalledGuids(state.Is64BitMachine()))
                {
                    // Contains is defined on the other part of this partial class.
                    if (SQLsafeEntry.Current.Contains(guid))
                    {
                        exception = null;
                        state.Installed = true;
                        return true;
                    }
                }

                // No matching product code means the package did not register. The message points
                // to the target's Application Event Log.
                exception = new InvalidOperationException(
                    string.Format(
                        "{0} installation on {1} has failed.  Please consult the Application Event Log on {1} to determine the exact cause."
                        , SQLsafeEntry.Current.name, HostName));
                return false;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        #region Local Classes
        #region State
        private sealed partial class State
        {
            /// <summary>
            /// Unknown until DetermineTargetPlatform runs. That step skips detection once this
            /// holds any other value.
            /// </summary>
            public WmiHelper.CpuFamily CpuFamily;
            /// <summary>
            /// Set by DetectInstalledProducts and later by VerifyInstallation. It gates the
            /// version, location and restart steps.
            /// </summary>
            public bool Installed;
            /// <summary>
            /// Null when unknown or not installed. VerifyTargetVersion clears it on failure.
            /// </summary>
            public Version Installed_Version;
            /// <summary>
            /// True when the installed version was found only in the 32-bit registry view of a
            /// 64-bit machine.
            /// </summary>
            public bool X64Service_On_X64Machine;
            /// <summary>
            /// msi.dll version found on the target. It stays null after a failed check.
            /// </summary>
            public Version Detected_MsiVersion;
            /// <summary>
            /// Set once an acceptable .NET version is found, so the scan is skipped on reuse.
            /// </summary>
            public bool Detected_DotNetRequirement;
            /// <summary>
            /// Result of the cluster check. The prompt is asked only when this was still false.
            /// </summary>
            public bool Detected_Clustered;
            /// <summary>
            /// Local folder with the package files, filled in by DetermineSourcePath.
            /// </summary>
            public string Source_Path;
            /// <summary>
            /// UNC path of the target's TEMP folder, used for copying and deleting the package.
            /// </summary>
            public string TargetPath;
            /// <summary>
            /// The same TEMP folder as a local path on the target, used in the msiexec command
            /// line.
            /// </summary>
            public string ExecutionPath;
            /// <summary>
            /// Set by PushInstaller once the copy succeeds. It is the only trigger for
            /// RunInstaller.
            /// </summary>
            public bool InstallerCopied;
            /// <summary>
            /// Existing install folder, passed as INSTALLDIR when not empty.
            /// </summary>
            public string Installed_Location;
        }
        #endregion
        #region Installed Products
        private sealed partial class SQLsafeEntry
        {
            /// <summary>
            /// Product codes that VerifyInstallation accepts as a successful agent install. Its
            /// name appears in the failure message.
            /// </summary>
            public static readonly SQLsafeEntry Current = new SQLsafeEntry("SQLsafe", new[] {
                "{7A0B82E5-3B78-4669-9E45-779FB5BEDD72}",
                "{61AAB01B-F12A-48ED-929B-A74D15F2AA17}",
                "{F1429800-929C-428C-98ED-2BDB39EE7530}"
            });

            /// <summary>
            /// Named entries searched by product code when looking for older installs that must be
            /// removed. Several names share a code, so one code can appear in more than one entry.
            /// </summary>
            private static readonly SQLsafeEntry[] knownProducts = new[] {
                new SQLsafeEntry("SQLsafe 1.5", new[] { "{C09CC4CA-0E45-41C9-9745-760248524E48}" }),
                new SQLsafeEntry("SQLsafe 1.5", new[] { "{69BBBABB-5238-480F-A47B-36F1893F3E6A}" }),
                new SQLsafeEntry("SQLsafe 2.0", new[] { "{7FBD6F15-0CB7-46AF-9968-65F9F22D827B}" }),
                new SQLsafeEntry("SQLsafe 2.0", new[] { "{13085DBF-347F-40A3-BDA1-7BA19BC377B1}" }),
                new SQLsafeEntry("SQLsafe 2.1", new[] { "{7FBD6F15-0CB7-46AF-9968-65F9F22D827B}" }),
                new SQLsafeEntry("SQLsafe 2.1", new[] { "{1B831521-058E-4155-A97F-1293EFD1F4D4}" }),
                new SQLsafeEntry("SQLsafe 2.1", new[] { "{7F2275E3-36A4-467B-94B8-3EBB5D0CBA84}" }),
                new SQLsafeEntry("SQLsafe 2.2", new[] { "{DF7EF61B-0F93-4607-88D9-5A80B23BE6A6}" }),
                new SQLsafeEntry("SQLsafe 3.0", new[] { 
					"{4E39811C-5349-4F44-8EDA-1BE402228106}",
					"{BC1282E1-CBFA-4109-BCC6-7D29DFE2031B}",
					"{0734673E-81D0-42E9-BECE-4BADA59222C3}"
				}),
                new SQLsafeEntry("SQLsafe 3.1", new[] { 
					"{B3654A64-2F44-4958-82BE-DDEA0C1CA3ED}",
					"{070FE484-BAE7-41D5-B348-2B94C2585B4B}",
					"{8761D6AE-81AA-45FB-9215-C4AC2F9A8805}"
				}),
                new SQLsafeEntry("SQLsafe 3.1", new[] { 
					"{BDF7142F-B6B6-4732-822C-9307EC04E902}",
					"{F48499D5-DAA0-4207-903D-DA8CC044A343}",
					"{150F01AF-3F7F-4808-AFF6-C5D84283D916}"
				}),
                new SQLsafeEntry("SQLsafe 3.1", new[] { 
					"{B67A5DA2-818C-48F1-B1D4-EF1EB07E8CCF}",
					"{CD87CAF5-01DA-4C67-935A-DC8348CB1F9D}",
					"{B8A467A2-D71D-4E29-AE0A-4C16748A3D41}"
				}),
                new SQLsafeEntry("SQLsafe 3.2", new[] { 
					"{BB3C709B-C7A1-471B-8972-84D97D2E103A}",
					"{CF0D4AD2-B668-4AB9-9DE6-F84E5CCF8B75}",
					"{E4C37AAB-9EDD-4DFF-A19C-1DA908821556}"
				}),
                new SQLsafeEntry("SQLsafe 4.0", new[] { 
					"{CF0D4AD2-B668-4AB9-9DE6-F84E5CCF8B75}",
					"{BE5AEA78-74D8-4D23-8DFD-AA41C2A7E3B1}",
					"{3F365CA6-0A93-441E-BDCE-2DC96C9C9CA1}"
				}),
                new SQLsafeEntry("SQLsafe 4.0", new[] { 
					"{9D32F589-18E9-4D6A-9009-1ADF1375ECEF}",
					"{BE5AEA78-74D8-4D23-8DFD-AA41C2A7E3B1}",
					"{3F365CA6-0A93-441E-BDCE-2DC96C9C9CA1}"
				}),
                new SQLsafeEntry("SQLsafe 4.0", new[] { 
					"{F904E162-4142-422B-853E-818237BF254F}",
					"{5CEB2FE3-C038-485F-BDF0-0C51E6251F77}",
					"{0AFDE14A-834E-4A91-873F-72AD441010D8}"
				}),
                new SQLsafeEntry("SQLsafe 4.5", new[] { 
					"{D265E77A-8851-4372-A7D0-3C8FFBA62BED}",
					"{5F9D4C22-9A8E-44BF-8C7A-10914AB4BB7A}",
					"{E3CF5052-BE8A-44AA-9859-003F22A9C120}"
				}),
                new SQLsafeEntry("SQLsafe 4.6", new[] { 
					"{7038D017-00B8-4700-8F75-F9482F983E49}",
					"{A7D3C0FF-C4A3-4D5B-BB5F-A90FDE83ECBC}",
					"{5B56F692-F441-4F88-8565-BA6CB5B4C7E3}"
				}),
                new SQLsafeEntry("SQLsafe 4.6", new[] { 
					"{33A3B329-E52B-4C22-9501-BA2E95C66793}",
					"{10F2FFCC-5D3A-404F-9EE8-097A4DB38B87}",
					"{11A58154-AD46-4E49-8F12-E5BD4CA7AB79}"
				}),
                new SQLsafeEntry("SQLsafe 4.6", new[] { 
					"{880971BB-2F33-476B-A837-8296274A38CC}",
					"{4185B88F-304E-4CF7-B027-818C2D443827}",
					"{69E42846-730E-4284-BB82-F1D9E90B7CAC}"
				}),
                new SQLsafeEntry("SQLsafe 4.7", new[] { 
					"{38F6C52A-A0A7-44F7-AEBE-3466237BF5EE}",
					"{CAB21076-7315-4B7F-BB4A-40C83B072D19}",
					"{21979B64-92F7-4696-B5DE-953E8B029F0F}"
				}),
                new SQLsafeEntry("SQLsafe 4.8", new[] { 
					"{D458247A-1BD0-4BD1-87F3-2B2ACB533B31}",
					"{84AC0548-EC32-48C0-BA6E-8E0F8924AC1D}",
					"{F2ABFB0A-A3A1-4AD2-BA5D-5AB8F40DC00A}"
				}),
                new SQLsafeEntry("SQLsafe 4.9", new[] { 
					"{DA9267AD-0AB5-4470-87A3-C411189785C2}",
					"{09DB5E29-12E3-4612-801E-35CA9AB9FD32}",
					"{1A81EFAB-A8D6-480E-8810-BC6F17B6D3BF}"
				}),
				new SQLsafeEntry("SQLsafe 5.0", new[] { 
					"{1253C0F0-D9A3-4dad-82BB-C37C12B018C2}",
					"{834FCBB9-FDD9-46AC-A67C-5E1E2867A6B9}",
					"{F5C3B9A3-2E3F-4dc4-BE24-B4B67152D653}"
				}),
                new SQLsafeEntry("SQLsafe 5.0", new[] { 
					"{02F9BB36-31E8-4281-84B0-3873E73AB736}",
					"{A1CC04DB-13B8-4F7D-A6D7-5C12363E36FA}",
					"{3F217A3A-20D2-4483-AC5F-996B541D3017}"
				}),
                new SQLsafeEntry("SQLsafe 5.0", new[] { 
					"{EAEB61DB-6AFB-430A-BCD6-06CB65644A84}",
					"{E8E3CB7E-1C5C-4595-97D7-BCBF07A3370F}",
					"{99ADF9FC-8542-447E-963E-6524E19BC2B8}"
				}),
                new SQLsafeEntry("SQLsafe 6.0 Beta", new[] { 
					"{89DD6ECC-3181-4898-83FB-4AA97ED86797}",
					"{B91BE588-5FB4-4093-ACA1-6BB0CC6F551B}"
				}),
                new SQLsafeEntry("SQLsafe 6.0 Beta", new[] { 
					"{24A97E3F-70A9-4CD2-9689-1416948BE143}",
					"{C0E80E13-A3DD-46D6-B9D7-8CFBD9E03DCE}"
				}),
                new SQLsafeEntry("SQLsafe 6.0", new[] { 
					"{6506A5CE-C8E5-480F-A25D-6C1A6B9B4BF3}",
					"{30539285-5BE7-4291-81E5-C90BC97088AA}",
					"{B2D52366-E8EF-40F3-8727-9FE228CCD776}"
				}),
                new SQLsafeEntry("SQLsafe 6.0", new[] { 
					"{E82891EA-A0CF-45D8-BAE2-6FEF03DBFB19}",
					"{F65C633B-2709-4CBA-BF83-EBBE759AD8E8}",
					"{B413CEBA-4EB2-4850-8B26-62ED5BD6BEB5}"
				}),
                new SQLsafeEntry("SQLsafe 6.1", new[] { 
					"{9A34113F-31FD-4D62-9FF6-6154E34ED824}",
					"{A05E32CB-5287-4FB4-9570-CA91358EEF6E}",
					"{4CB8B03E-67F6-43E0-A077-24931AC86AA4}"
				}),
                new SQLsafeEntry("SQLsafe 6.2", new[] { 
					"{86AADF86-2C1D-42B4-971B-6310A24D117D}",
					"{093297EA-7DD1-4994-BE0E-C8FB3CFE064C}",
					"{9BFD967A-8051-47DB-A9C3-2A154092F664}"
				}),
                new SQLsafeEntry("SQLsafe 6.3", new[] { 
					"{31407BC1-45A3-4D61-943A-D97D5E75507F}",
					"{2A69660D-CACE-4DB1-ADE4-E2D7F86AB855}",
					"{67D90928-D6F3-4C67-A63E-20FC2739D668}"
				}),
                new SQLsafeEntry("SQLsafe 6.3 SP1", new[] { 
					"{31D49F33-8545-42DD-B6E7-B03925A63B88}",
					"{F000F53F-3F9D-434A-A0C2-28A67CDA9C44}",
					"{1B504390-BBB0-4E62-A16B-251B6DFB5CA3}"
				}),
                new SQLsafeEntry("SQLsafe 6.4", new[] { 
					"{3D6FBA6F-8FAD-49C8-BF08-B93B55474036}",
					"{19C26254-EB9D-4801-8F11-8056DB41ACCA}",
					"{69BF16BB-4EB3-4BF7-AE76-3AFDA21ECD87}"
				}),
                new SQLsafeEntry("SQLsafe 6.4 SP1", new[] { 
					"{19BDA60B-225A-4B4B-90FF-71E38FE6097A}",
					"{3B782B2B-36B3-4AF1-B198-6A99E163BE2E}",
					"{6F255C5C-3EEC-43FC-9FE5-F683BFB2DB8F}"
				}),
                new SQLsafeEntry("SQLsafe 7.0", new[] { 
					"{26363F38-56FE-4376-AC09-3267B211B6C0}",
					"{C14A44AF-DB9A-46CF-BCCA-4EDC24B39FE2}"
				})
            };

            /// <summary>
            /// Display name shown in prompts and error messages.
            /// </summary>
            public readonly string name;
            /// <summary>
            /// Product codes parsed once in the constructor.
            /// </summary>
            private readonly Guid[] productId;

            /// <summary>
            /// Created by the first constructor call and reused by later ones.
            /// </summary>
            private static Converter<string, Guid> buildGuid;

            /// <summary>
            /// Parses each string with the Guid constructor. A malformed code would throw while the
            /// static arrays above are being built.
            /// </summary>
            private SQLsafeEntry(string name, params string[] productIds)
            {
                this.name = name;
                var list = new List<string>(productIds);
                if (buildGuid == null) { buildGuid = s => new Guid(s); }
                // ConvertAll keeps the input order, so productId lines up with the strings as
                // listed.
                this.productId = list.ConvertAll(buildGuid).ToArray();
            }
        }
        #endregion
        #endregion
    }
}
