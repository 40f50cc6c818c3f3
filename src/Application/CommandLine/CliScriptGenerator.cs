/*
 * Builds the command-line text that runs the backup executable for backup, restore, verify and
 * instant-restore configuration objects. Each config gets a fresh CommandLineBuilder that starts
 * with an action argument carrying positional values, such as the database and the target. Static
 * helpers then append options in layers: backup-specific or restore-specific first, then the
 * shared GenericCliArgProcess. Log-shipping and restore-policy commands are filtered down to the
 * names their parsers define, and ManditoryArguments is appended. GenericCliProcess then drops
 * options the target CliVersion lacks, and repository mode strips credential options with
 * RepositorySpecificCliProcess. The static path helpers find and replace the executable prefix of
 * an existing command string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;
using System.IO;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{

    /// <summary>
    /// Implements IScriptGenerator, and the static helpers take that interface rather than this
    /// class, so AllowExtendedServerNames and CliVersion are read from whichever generator is
    /// passed in.
    /// </summary>
    public class CliScriptGenerator : IScriptGenerator
    {
        #region Constants

        /// <summary>
        /// Used as the file name when Executable is set to null or empty, and as the text
        /// ScrapeExecutablePath searches for without regard to case.
        /// </summary>
        public const string DEFAULT_EXECUTABLE = "SQLsafeCmd.exe";
        /// <summary>
        /// Ends with a path separator, so a file name such as DEFAULT_EXECUTABLE can be appended to
        /// it directly.
        /// </summary>
        public const string DEFAULT_EXECUTABLE_PATH = "C:\\Program Files\\Melretro\\SQLsafe\\";

        #endregion

        #region Private Members

        /// <summary>
        /// One collection shared by every GetScript call on this instance. Its contents are
        /// appended after the log-shipping and restore-policy filters, so those filters never
        /// remove them. They are appended before GenericCliProcess and
        /// RepositorySpecificCliProcess, so those two passes can still remove them.
        /// </summary>
        private readonly CommandLineArgumentCollection _manditoryArguments = new CommandLineArgumentCollection();

        /// <summary>
        /// Drives every version check in the helpers: which encryption token is chosen, whether
        /// Threads, the TSM password form or the TSM address and port are emitted, and which
        /// options GenericCliProcess removes.
        /// </summary>
        private Version _cliVersion = SQLsafeVersion.Current;
        private bool _allowExtendedServerNames;
        private bool _forRepository;
        /// <summary>
        /// When true, each builder created by GetScript gets the BatchFile formatter instead of its
        /// default formatter.
        /// </summary>
        private bool _useBatchFileFormatting;
        /// <summary>
        /// Holds the executable path exactly as it is emitted, already wrapped in quotes when it
        /// contains a space.
        /// </summary>
        private string _executable;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new instance of the CliScriptGenerator class.
        /// </summary>
        public CliScriptGenerator(bool allowExtendedServerNames, bool forRepository, bool advancedEscaping)
            : this(DEFAULT_EXECUTABLE)
        {
            // The chained this(DEFAULT_EXECUTABLE) call runs first, so Executable is already set
            // to a path beside the executing assembly before these flags are stored.
            _allowExtendedServerNames = allowExtendedServerNames;
            _forRepository = forRepository;
            // The advancedEscaping parameter controls batch-file formatting. No other constructor
            // sets this flag, so they all leave it false.
            _useBatchFileFormatting = advancedEscaping;
        }

        /// <summary>
        /// Creates a new instance of the CliScriptGenerator class.
        /// </summary>
        public CliScriptGenerator(bool allowExtendedServerNames, bool forRepository) : this(allowExtendedServerNames, forRepository, false)
        { }


        /// <summary>
        /// Creates a new instance of the CliScriptGenerator class.
        /// </summary>
        public CliScriptGenerator() : this(DEFAULT_EXECUTABLE) { }

        /// <summary>
        /// Creates a new instance of the CliScriptGenerator class.
        /// </summary>
        public CliScriptGenerator(string executable)
        {
            // Goes through the property setter, so the fallback for null or empty input and the
            // quoting rule apply here as well.
            Executable = executable;
        }
        #endregion

        /// <summary>
        /// When true, GenericCliArgProcess resolves CompleteServerInstanceName into a network
        /// address plus an instance name or port. It then skips both the BackupServer branch and
        /// the later SqlServerInstanceName branch.
        /// </summary>
        public bool AllowExtendedServerNames
        {
            get
            {
                return _allowExtendedServerNames;
            }
            set
            {
                _allowExtendedServerNames = value;
            }
        }

        public string Executable
        {
            get
            {
                return _executable;
            }
            set
            {
                // A null or empty value falls back to DEFAULT_EXECUTABLE in the directory of the
                // executing assembly. For example, an assembly in D:\Tools\ gives
                // D:\Tools\SQLsafeCmd.exe.
                if (string.IsNullOrEmpty(value))
                {
                    _executable = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DEFAULT_EXECUTABLE);
                }
                else
                {
                    _executable = value;
                }

                // Paths containing a space are wrapped in double quotes so they render as one
                // token. For example, C:\Program Files\X\SQLsafeCmd.exe becomes "C:\Program
                // Files\X\SQLsafeCmd.exe".
                if (_executable.Contains(" "))
                {
                    _executable = "\"" + _executable + "\"";
                }
            }
        }

        /// <summary>
        /// There is no setter. Callers add to the returned collection, and those arguments then
        /// appear in every later script this instance generates.
        /// </summary>
        public CommandLineArgumentCollection ManditoryArguments
        {
            get { return _manditoryArguments; }
        }

        public Version CliVersion
        {
            get { return _cliVersion; }
            set
            {
                // Null resets the version to the current one, so the feature checks never receive
                // a null version.
                _cliVersion = value ?? SQLsafeVersion.Current;
            }
        }

        #region Methods
        /// <summary>
        /// Converts a collection of BackupOperationConfig's to a runnable command script
        /// by making CLI calls for each item in the collection.
        /// </summary>
        /// <param name="configs">Collection of BackupOperationConfig's to execute.</param>
        /// <returns>Command script as a string instance.</returns>
        public string GetScript(params BackupOperationConfig[] configs)
        {
            // Each config becomes one line of the result, in array order. An empty array yields an
            // empty string. The cast on the null list selects the three-argument overload instead
            // of this params overload.
            StringBuilder result = new StringBuilder();

            foreach (BackupOperationConfig c in configs)
                result.AppendLine(GetScript(c, (IList<String>)null, null));

            return result.ToString();
        }


        /// <summary>
        /// Converts a collection of BackupOperationConfig's to a runnable command script
        /// by making CLI calls for each item in the collection.
        /// </summary>
        /// <param name="config">Configuration instance to convert to a script.</param>
        /// <param name="includeDatabases">If IsLogShippingOperation is false this parameter can be used to create a non-log shipping backup against more than
        /// one database at a time</param>
        /// <param name="excludeDatabases">If IsLogShippingOperation is false this parameter can be used to exclude certain databases from a single backup operation</param>
        /// <returns>Command script as a string instance.</returns>
        public string GetScript(BackupOperationConfig config, IList<String> includeDatabases, IList<String> excludeDatabases)
        {
            // A fresh builder per call, so arguments never carry over between configs. The only
            // shared input is _manditoryArguments.
            CommandLineBuilder cli = new CommandLineBuilder(_executable);

            if (_useBatchFileFormatting)
            {
                cli.Formatter = CommandLineArgumentFormatters.BatchFile;
            }

            CommandLineArgument operationArg;
            // A log-shipping backup gets only the bare action token. Its database and location are
            // added later by GenericCliArgProcess as the named DatabaseName and BackupLocation
            // options.
            if (config.IsLogShippingOperation)
            {
                cli.Arguments.Add(CliOption.LogShipBackupAction);
            }
            else
            {
                // Add returns the created argument, and the positional values (databases, then the
                // target or TruncateOnly) are appended to it in order.
                operationArg = cli.Arguments.Add(CliOption.BackupAction);

                // A non-empty include list replaces DatabaseName entirely. DatabaseName is
                // required only when the list is null or empty, and the exception is thrown before
                // any text is produced.
                if (includeDatabases != null && includeDatabases.Count > 0)
                {
                    operationArg.Values.AddRange(includeDatabases);
                }
                else
                {
                    if (string.IsNullOrEmpty(config.DatabaseName))
                        throw new InvalidOperationException("DatabaseName cannot be null or empty.");

                    operationArg.Values.Add(config.DatabaseName);
                }
                
                //if this is a log only backup with truncate only, we only want this additional argument.
                if (config.BackupLogTruncateOnly)
                {
                    // Truncate-only takes the place of the target file. The values become, for
                    // example, [db1, TruncateOnly] instead of [db1, filename].
                    operationArg.Values.Add(CliOption.TruncateOnly);
                }
                //basic full/diff/log configuration, we just get the target (backup) file out of here.
                else
                {
                    // File storage appends the backup file name, and tape storage with the TSM
                    // provider appends the Tsm token. Any other storage type or provider adds no
                    // target value.
                    switch (config.StorageType)
                    {
                        case StorageDevice.File:
                            operationArg.Values.Add(config.BackupFilename);
                            break;
                        case StorageDevice.Tape:
                            switch (config.StorageProvider)
                            {
                                case StorageDeviceProvider.TSM:
                                    operationArg.Values.Add(CliOption.Tsm);
                                    break;
                            }
                            break;
                    }
                }
            }

            // Appends the backup-specific options, and through its final call the shared options,
            // so backup options come before the generic ones in the output.
            GenericBackupCliArgProcess(config, cli, this);
            
            if (!config.IsLogShippingOperation)
            {
                // The exclude list applies only to non-log-shipping backups. A null or empty list
                // adds no Exclude argument.
                if (excludeDatabases != null && excludeDatabases.Count > 0)
                {
                    cli.Arguments.Add(CliOption.Exclude).Values.AddRange(excludeDatabases);
                }
            }
            else
            {
                // Keeps only the arguments whose names the LogShipBackup parser defines, keeping
                // their order, then rebuilds cli.Arguments from that list. Anything the shared
                // helpers added that the parser does not know is dropped here.
                List<CommandLineArgument> arguments = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>((IList)cli.Arguments, isLogShippingBackupParam));
                cli.Arguments.Clear();
                cli.Arguments.AddRange(arguments);
            }

            // Added after the filter, so mandatory arguments are kept even when the log-shipping
            // parser does not define them.
            cli.Arguments.AddRange(_manditoryArguments);
            
            // Runs after the mandatory arguments are added, so a mandatory option the CliVersion
            // does not support is removed as well.
            GenericCliProcess(cli, this);

            if (_forRepository)
            {
                RepositorySpecificCliProcess(cli, this);
            }

            // Renders the executable followed by the remaining arguments, using the formatter
            // chosen above.
            return cli.ToString();
        }


        /// <summary>
        /// Converts a collection of RestoreOperationConfig's to a runnable command script
        /// by making CLI calls for each item in the collection.
        /// </summary>
        /// <param name="configs">Collection of RestoreOperationConfig's to execute.</param>
        /// <returns>Command script as a string instance.</returns>
        public string GetScript(params RestoreOperationConfig[] configs)
        {
            // Each config is rendered on its own line of one result. The builder and
            // operation-argument variables are reassigned on every pass through the loop.
            StringBuilder result = new StringBuilder();
            CommandLineBuilder cli;
            CommandLineArgument operationArg;

            foreach (RestoreOperationConfig c in configs)
            {
                cli = new CommandLineBuilder(_executable);

                if (_useBatchFileFormatting)
                {
                    cli.Formatter = CommandLineArgumentFormatters.BatchFile;
                }

                // Checked in priority order: log shipping wins over restore policy, and only a
                // config that is neither gets an explicit action with positional database and
                // target values.
                if (c.IsLogShippingOperation)
                {
                    cli.Arguments.Add(CliOption.LogShipRestoreAction);
                }
                else if (c.IsRestorePolicyOperation)
                {
                    cli.Arguments.Add(CliOption.RestoreLastAction);
                }
                else
                {
                    // GetOperationArgument chooses the verify, instant-restore or plain restore
                    // action token.
                    operationArg = cli.Arguments.Add(GetOperationArgument(c));

                    // A missing database name throws out of the whole call, so lines already built
                    // for earlier configs are not returned.
                    if (string.IsNullOrEmpty(c.DatabaseName))
                        throw new InvalidOperationException("DatabaseName cannot be null or empty.");
                    else
                        operationArg.Values.Add(c.DatabaseName);

                    // The same target rule as for backups: the file name for File storage, the Tsm
                    // token for TSM tape, and nothing for other storage.
                    switch (c.StorageType)
                    {
                        case StorageDevice.File:
                            operationArg.Values.Add(c.BackupFilename);
                            break;
                        case StorageDevice.Tape:
                            switch (c.StorageProvider)
                            {
                                case StorageDeviceProvider.TSM:
                                    operationArg.Values.Add(CliOption.Tsm);
                                    break;
                            }
                            break;
                    }
                }
                // The subtype checks come before the generic path. Verify and instant restore both
                // end in RestoreCliArgProcess as well, and instant restore then adds its
                // additional media sets.
                if (c is VerifyOperationConfig)
                {
                    VerifyCliArgProcess((VerifyOperationConfig)c, cli, this);
                }
                else if (c is InstantRestoreOperationConfig)
                {
                    InstantRestoreCliArgProcess((InstantRestoreOperationConfig)c, cli, this);
                }
                else
                {
                    RestoreCliArgProcess(c, cli, this);
                }

                //parsers that need not be passed to CLI are removed here.
                if (c.IsLogShippingOperation)
                {
                    // Keeps only the names the LogShipRestore parser defines. If a config is both
                    // log shipping and restore policy, both filters run, leaving only names that
                    // both parsers define.
                    List<CommandLineArgument> arguments = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>((IList)cli.Arguments, isLogShippingRestoreParam));
                    cli.Arguments.Clear();
                    cli.Arguments.AddRange(arguments);
                }
                if (c.IsRestorePolicyOperation)
                {
                    List<CommandLineArgument> arguments = new List<CommandLineArgument>(ListHelper.Filter<CommandLineArgument>((IList)cli.Arguments, isRestorePolicyParam));
                    cli.Arguments.Clear();
                    cli.Arguments.AddRange(arguments);
                }
                
                // Appended after filtering, so the mandatory arguments are kept for log-shipping
                // and restore-policy configs too.
                cli.Arguments.AddRange(_manditoryArguments);

                GenericCliProcess(cli, this);

                if (_forRepository)
                {
                    // Removes credential and restore-password options. The encryption-type marker
                    // below is added afterwards, so the command still shows the backup is
                    // encrypted without carrying the password.
                    RepositorySpecificCliProcess(cli, this);

                    // Added after GenericCliProcess, so this marker is never removed by the
                    // version check. The main config's key is checked first.
                    if (!string.IsNullOrEmpty(c.EncryptionPrivateKey))
                    {
                        cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128);
                    }
                    else if (c is InstantRestoreOperationConfig)
                    {
                        // For an instant restore whose main set has no key, one encrypted
                        // additional media set is enough. The break ensures at most one
                        // EncryptionType argument is added.
                        foreach (IMediaSetInfo mediaSet in ((InstantRestoreOperationConfig)c).AdditionalMediaSets)
                        {
                            if (!string.IsNullOrEmpty(mediaSet.EncryptionPrivateKey))
                            {
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128);
                                break;
                            }
                        }
                    }
                }

                result.AppendLine(cli.ToString());
            }

            return result.ToString();
        }



        /// <summary>
        /// Shared option mapping for every operation type, called last from both the backup and the
        /// restore chains. Arguments are appended in the order of these checks, which sets their
        /// order in the output.
        /// </summary>
        private static void GenericCliArgProcess(OperationConfig config, CommandLineBuilder cli, IScriptGenerator scriptGenerator)
        {
            // Log-shipping and restore-policy commands have no positional target, so the location
            // goes into a named BackupLocation option. The rule per storage type is the same as
            // for the positional target.
            if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
            {
                switch (config.StorageType)
                {
                    case StorageDevice.File:
                        cli.Arguments.Add(CliOption.BackupLocation, config.BackupFilename);
                        break;
                    case StorageDevice.Tape:
                        switch (config.StorageProvider)
                        {
                            case StorageDeviceProvider.TSM:
                                cli.Arguments.Add(CliOption.BackupLocation, CliOption.Tsm);
                                break;
                        }
                        break;
                }
            }

            if (scriptGenerator.AllowExtendedServerNames || !string.IsNullOrEmpty(config.BackupServer))
            {
                if (scriptGenerator.AllowExtendedServerNames)
                {
                    // The port wins over the instance name. Port 1433 gives InstanceName ",1433".
                    // Port 0 with instance SQL01 gives InstanceName "sql01", and port 0 with no
                    // instance adds no InstanceName. The server address is always lowercased.
                    SqlServerName name = new SqlServerName(SqlServerHelper.ResolveNetworkName(config.CompleteServerInstanceName));
                    cli.Arguments.Add(CliOption.Server, name.NetworkAddress.ToLower());

                    if (name.Port != 0 || !string.IsNullOrEmpty(name.InstanceName))
                        cli.Arguments.Add(CliOption.InstanceName, (name.Port == 0 ? name.InstanceName.ToLower() : string.Format(",{0}", name.Port)));
                }
                else
                {
                    // Reached only when extended names are off and BackupServer is non-empty. With
                    // both conditions false, no Server argument is added.
                    cli.Arguments.Add(CliOption.Server, config.BackupServer.ToLower());
                }
            }

            //don't pass backup type for backups with default of full backup.
            if (config.OperationType == OperationType.Backup && config.BackupType != BackupType.Full)
            {
                // Only Differential, Log and File produce a BackupType argument. Each uses the
                // first spelling in the option's value list ([0]), a convention repeated
                // throughout this method.
                switch (config.BackupType)
                {
                    case BackupType.Full:
                        cli.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Full[0]);
                        break;
                    case BackupType.Differential:
                        cli.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Diff[0]);
                        break;
                    case BackupType.Log:
                        cli.Arguments.Add(CliOption.BackupType, CliOption.BackupType_Log[0]);
                        break;
                    case BackupType.File:
                        cli.Arguments.Add(CliOption.BackupType, CliOption.BackupType_File[0]);
                        break;
                }
            }

            // A File backup lists every logical file to back up. Restores and instant restores
            // emit one Move argument per file, with a logical and a physical name. Verify adds
            // neither.
            if (config.OperationType == OperationType.Backup)
            {
                if(config.BackupType == BackupType.File)
                    foreach (DatabaseFile file in config.DatabaseFiles)
                        cli.Arguments.Add(CliOption.DatabaseFilename, file.LogicalFilename);
            }
            else if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
            {
                foreach (DatabaseFile file in config.DatabaseFiles)
                    cli.Arguments.Add(CliOption.Move, file.LogicalFilename, file.MovePhysicalFilename);
            }
            
            //this handles the restore last and log shipping case where database name is not used as an operation parameter.
            if(config.IsLogShippingOperation || config.IsRestorePolicyOperation)
            {
                // Supplies the database as a named option because the bare log-shipping or
                // restore-last action carries no database value.
                cli.Arguments.Add(CliOption.DatabaseName, config.DatabaseName);
            }

            if (!string.IsNullOrEmpty(config.EncryptionPrivateKey))
            {
                // A backup encrypts the key with the backup-password helper. Restore, instant
                // restore and verify use the restore-password helper. Other operation types add
                // nothing, even when a key is set.
                switch (config.OperationType)
                {
                    case OperationType.Backup:
                        cli.Arguments.Add(CliOption.EncryptedBackupPassword, EncryptionHelper.EncryptBackupPassword(config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired));
                        break;
                    case OperationType.InstantRestore:
                    case OperationType.Restore:
                    case OperationType.Verify:
                        cli.Arguments.Add(CliOption.EncryptedRestorePassword, EncryptionHelper.EncryptRestorePassword(config.EncryptionPrivateKey, config.InternalFipsEncryptionRequired) );
                        break;
                }
            }

            //we are only sending encryption types for backup's at this point.            
            if (config.OperationType == OperationType.Backup && config.EncryptionType != EncryptionType.None)
            {
                // When the CliVersion supports PreLedaCompressionEncryption, every AES type
                // becomes AES_FIPS or Rijndael, depending on FIPS support. On older versions each
                // type has its own choice: AES_128_CAPI gives Rijndael, ATLAS gives AES_FIPS,
                // AES_128_SAFE gives AES_128, and both AES_256 types give AES_256. RC2, DES and
                // TripleDES are mapped without any version check.
                switch (config.EncryptionType)
                {
                    case EncryptionType.AES_128_CAPI:
                        if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, scriptGenerator.CliVersion))
                        {
                            if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, scriptGenerator.CliVersion))
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                            else
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
                        }
                        else
                        {
                            cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
                        }
                        break;
                    case EncryptionType.RC2_40_CAPI:
                        cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_RC2[0]);
                        break;
                    case EncryptionType.DES_56_CAPI:
                        cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_DES[0]);
                        break;
                    case EncryptionType.TripleDES_CAPI:
                        cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_TripleDES[0]);
                        break;
                    case EncryptionType.AES_128_CAPI_ATLAS:
                        if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, scriptGenerator.CliVersion))
                        {
                            if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, scriptGenerator.CliVersion))
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                            else
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
                        }
                        else
                        {
                            cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                        }
                        break;
                    case EncryptionType.AES_128_SAFE:
                        if (SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, scriptGenerator.CliVersion))
                        {
                            if (SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, scriptGenerator.CliVersion))
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                            else
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
                        }
                        else
                        {
                            cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_128[0]);
                        }
                        break;
                    case EncryptionType.AES_256_SAFE:
                    case EncryptionType.AES_256_CAPI:
                        if(SQLsafeVersion.IsFeatureSupported(ProductFeature.PreLedaCompressionEncryption, scriptGenerator.CliVersion))
                        {
                            if(SQLsafeVersion.IsFeatureSupported(ProductFeature.FIPSCompliantEncryption, scriptGenerator.CliVersion))
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_FIPS[0]);
                            else
                                cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_Rijndael[0]);
                        }
                        else
                        {
                            cli.Arguments.Add(CliOption.EncryptionType, CliOption.EncryptionType_AES_256[0]);
                        }
                        break;
                }
            }

            if (config.IncludeLogins)
            {
                // The login option is passed only for backup, restore and instant restore. Verify
                // ignores IncludeLogins.
                if (config.OperationType == OperationType.Backup || config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.IncludeLogins);
                }
            }
            if (config.MailTo.Count > 0)
            {
                // All recipients go into one MailTo argument as separate values, and an empty list
                // adds nothing.
                cli.Arguments.Add(CliOption.MailTo, config.MailTo.ToArray());
            }

            //this is to allow virtual device threads on a backup if the CLI is supporting it (all but 4.0).
            //VDI restore options are handled specifically in the restore section.  It is also assumed that striping and VDI are mutually exclusive
            //options at this time.  Striping takes precedent to match previous behavior.
            if (config is IVirtualDeviceConfig)
            {
                // On CLI versions with the VDI filter engine, any virtual-device config with a
                // positive count gets Threads. On older versions only backups qualify, and only
                // when there are no striped files. For example, 4 devices with 2 striped files on
                // an older CLI adds no Threads.
                if (SQLsafeVersion.IsFeatureSupported(ProductFeature.VdiFilterBackupEngine, scriptGenerator.CliVersion))
                {
                    if (((IVirtualDeviceConfig)config).NumberOfVirtualDevices > 0)
                    {
                        cli.Arguments.Add(CliOption.Threads, ((IVirtualDeviceConfig)config).NumberOfVirtualDevices.ToString());
                    }
                }
                else if (config is BackupOperationConfig)
                {
                    if (config.StripedBackupFiles.Count == 0 && ((BackupOperationConfig)config).NumberOfVirtualDevices > 0)
                    {
                        cli.Arguments.Add(CliOption.Threads, ((IVirtualDeviceConfig)config).NumberOfVirtualDevices.ToString());
                    }
                }
            }

            // The recovery mode is sent only for restores and log backups. Recovery itself is
            // never sent, and only NoRecovery or Standby produce an argument.
            if (config.OperationType == OperationType.Restore || (config.OperationType == OperationType.Backup && config.BackupType == BackupType.Log))
            {
                if (config.RecoveryMode != RecoveryMode.Recovery)
                {
                    switch (config.RecoveryMode)
                    {
                        //Recovery is the Default CLI parameter setting      
                        //Note: We never pass recovery because it is our default.
                        case RecoveryMode.NoRecovery:
                            cli.Arguments.Add(CliOption.RecoveryMode, CliOption.RecoveryMode_NoRecovery[0]);
                            break;
                        case RecoveryMode.Standby:
                            cli.Arguments.Add(CliOption.RecoveryMode, CliOption.RecoveryMode_Standby[0]);
                            break;
                    }
                }
            }
            // User security needs a non-empty username. The model, username and encrypted password
            // are then added together, and all three are removed again in repository mode.
            if (config.SecurityModel == SecurityModel.User && !string.IsNullOrEmpty(config.SqlServerUsername))
            {
                cli.Arguments.Add(CliOption.SecurityModel, CliOption.SecurityModel_User[0]);
                cli.Arguments.Add(CliOption.SqlUsername, config.SqlServerUsername);
                cli.Arguments.Add(CliOption.EncryptedSqlPassword, EncryptionHelper.EncryptSqlPassword(config.SqlServerPassword, config.InternalFipsEncryptionRequired));
            }
            // A negative flag: NoStatus is added only when status sending is turned off.
            if (!config.SendStatus)
            {
                cli.Arguments.Add(CliOption.NoStatus);
            }
            if (config.OperationType == OperationType.Backup && config.SqlChecksum)
            {
                cli.Arguments.Add(CliOption.Checksum);
            }
            if (config.SqlContinueAfterError)
            {
                cli.Arguments.Add(CliOption.ContinueAfterError);
            }
            if (config.OperationType == OperationType.Backup && config.SqlReadWriteFilegroups)
            {
                cli.Arguments.Add(CliOption.ReadWriteFileGroups);
            }
            // The counterpart of the extended-name branch above, so each command gets an
            // InstanceName from at most one of the two paths.
            if (!scriptGenerator.AllowExtendedServerNames && !string.IsNullOrEmpty(config.SqlServerInstanceName))
            {
                cli.Arguments.Add(CliOption.InstanceName, config.SqlServerInstanceName.ToLower());
            }
            //TSM options.
            if (config.StorageType == StorageDevice.Tape && config.StorageProvider == StorageDeviceProvider.TSM)
            {
                // Options flagged true (passwords, filespace, high level, id, low level) keep
                // their case, while the others are lowercased. IncludeInactive uses the boolean
                // overload instead.
                GenericCliArgProcess(config, CliOption.TsmClientOwnerName, TSMOption.ClientNode, cli, false, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmClientOwnerPassword, TSMOption.ClientOwnerPassword, cli, true, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmConfigFile, TSMOption.ConfigFile, cli, false, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmFileSpace, TSMOption.Filespace, cli, true, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmHighLevel, TSMOption.HighLevel, cli, true, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmId, TSMOption.Id, cli, true, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmLowLevel, TSMOption.LowLevel, cli, true, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmIncludeInactive, TSMOption.IncludeInactive, cli);
                GenericCliArgProcess(config, CliOption.TsmTcpServerAddress, TSMOption.TcpServerAddress, cli, false, scriptGenerator.CliVersion);
                GenericCliArgProcess(config, CliOption.TsmTcpPort, TSMOption.TcpPort, cli, false, scriptGenerator.CliVersion);

                // ManagementClass is only sent for backups. Verify and instant-restore configs
                // also count as RestoreOperationConfig here, so they skip it too.
                if(!(config is RestoreOperationConfig))
                    GenericCliArgProcess(config, CliOption.TsmManagementClass, TSMOption.ManagementClass, cli, false, scriptGenerator.CliVersion);
            }

            // One BackupFile argument per striped file, in list order. This runs for every
            // operation type.
            config.StripedBackupFiles.ForEach(delegate(string file) { cli.Arguments.Add(CliOption.BackupFile, file); });

            if (config.OperationType == OperationType.Restore && config.RecoveryMode == RecoveryMode.Standby)
            {
                // The undo file applies only to standby restores, and an empty name adds nothing.
                if (!string.IsNullOrEmpty(config.UndoFilename))
                    cli.Arguments.Add(CliOption.UndoFile, config.UndoFilename);
            }

            if (!string.IsNullOrEmpty(config.WindowsUsername))
            {
                cli.Arguments.Add(CliOption.WindowsUsername, config.WindowsUsername.ToLower());
                // The password option is always paired with the username. An empty password is
                // emitted as an empty string instead of being encrypted.
                cli.Arguments.Add(CliOption.EncryptedWindowsPassword, !string.IsNullOrEmpty(config.WindowsPassword) ? EncryptionHelper.EncryptWindowsPassword(config.WindowsPassword, config.InternalFipsEncryptionRequired) : string.Empty);
            }

            if (config.PolicyGuid != Guid.Empty)
            {
                // An empty Guid means no policy, so no Policy argument is added.
                cli.Arguments.Add(CliOption.Policy, config.PolicyGuid.ToString());
            }
        }

        /// <summary>
        /// Backup-only options are appended first, and GenericCliArgProcess is called at the end.
        /// That order keeps backup options ahead of the shared ones in the rendered command.
        /// </summary>
        internal static void GenericBackupCliArgProcess(BackupOperationConfig config, CommandLineBuilder cli, IScriptGenerator scriptGenerator)
        {
            //backup description.            
            if (!string.IsNullOrEmpty(config.BackupSetDescription))
            {
                cli.Arguments.Add(CliOption.BackupDescription, config.BackupSetDescription);
            }
            //backup name.            
            if (!string.IsNullOrEmpty(config.BackupSetName))
            {
                cli.Arguments.Add(CliOption.BackupName, config.BackupSetName);
            }
            //Backup log no truncate.
            if (config.BackupLogNoTruncate)
            {
                cli.Arguments.Add(CliOption.NoTruncate);
            }
            //Backup delete old archives.
            if (config.DeleteOldArchives)
            {
                // The scalar's text is followed directly by the timeframe's text with no
                // separator, both rendered by string.Format.
                cli.Arguments.Add(CliOption.Delete, string.Format("{0}{1}", config.DeleteArchiveScalar, config.DeleteArchiveTimeframe));
            }
            //Backup delete old mirrors.
            if (config.DeleteOldMirrors)
            {
                cli.Arguments.Add(CliOption.DeleteMirror, string.Format("{0}{1}", config.DeleteMirrorScalar, config.DeleteMirrorTimeframe));
            }            
            //Mirror errors should fail the backup.           
            if (config.FailOnMirrorError)
            {
                cli.Arguments.Add(CliOption.FailOnMirrorError);
            }
            //Initialize the backup file (overwrite)            
            if (config.InitBackupArchive)
            {
                cli.Arguments.Add(CliOption.Overwrite);
            }
            //Mirror target filenames            
            config.MirrorBackupFiles.ForEach(delegate(string file) { cli.Arguments.Add(CliOption.MirrorFile, file); });
            //Verify backup set after completion
            if (config.VerifyBackup)
            {
                cli.Arguments.Add(CliOption.Verify);
            }
            //Compression level.
            switch (config.CompressionLevel)
            {
                // None still emits an explicit level 0. Each following pair maps a numbered level
                // and a named algorithm to the same CLI value.
                case CompressionLevel.None:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_0[0]);
                    break;
                case CompressionLevel.LEVEL1:
                case CompressionLevel.NRV:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_1[0]);
                    break;
                case CompressionLevel.LEVEL2:
                case CompressionLevel.ZlibFast:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_2[0]);
                    break;
                case CompressionLevel.LEVEL3:
                case CompressionLevel.ZlibSmall:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_3[0]);
                    break;
                case CompressionLevel.LEVEL4:
                case CompressionLevel.Bzip2:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_4[0]);
                    break;
                case CompressionLevel.AdaptiveNRVSpeed:
                case CompressionLevel.DEFAULT:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_ISpeed[0]);
                    break;
                case CompressionLevel.AdaptiveNRVSize:
                case CompressionLevel.AdaptivePIDSize:
                    cli.Arguments.Add(CliOption.CompressionLevel, CliOption.CompressionLevel_ISize[0]);
                    break;
                default:                    
                    // Defined members not listed above are split into two values, the bits above
                    // the low byte and the low four bits. For example, a value of 0x0203 gives "2"
                    // and "3". Values that are not defined add nothing.
                    if (Enum.IsDefined(typeof(CompressionLevel), config.CompressionLevel))
                    {
                        cli.Arguments.Add(CliOption.CompressionLevel, ((int)config.CompressionLevel >> 8).ToString(), 
                                        ((int)config.CompressionLevel & 0x0F).ToString());
                    }
                    break;
            }

            //copy only
            if (config.SqlCopyOnlyBackup)
            {
                cli.Arguments.Add(CliOption.CopyOnly);
            }

            if (!config.CrossBladeEnabled)
            {
                // Added when cross-blade is disabled. GenericCliProcess removes it for CLI
                // versions without CrossBlade support.
                cli.Arguments.Add(CliOption.VDB, CliOption.VDB_Args[0]);
            }

            if (!config.IoRetrySettings.Equals(IoErrorRetrySettings.Default))
            {
                // The third value converts total seconds to whole minutes with integer division,
                // so 150 seconds gives "2". Settings equal to the defaults produce no RetryWrites
                // argument.
                string[] args = new string[3]{ config.IoRetrySettings.RetryInterval.ToString(), 
                                    config.IoRetrySettings.RetrySeconds.ToString(),
                                    Convert.ToString(config.IoRetrySettings.TotalRetrySeconds / 60)};
                cli.Arguments.Add(CliOption.RetryWrites, args);
            }

            GenericCliArgProcess(config, cli, scriptGenerator);
        }

        private static void GenericRestoreCliArgProcess(CommonRestoreOperationConfig config, CommandLineBuilder cli, IScriptGenerator scriptGenerator)
        {
            // The backup set index is passed only when greater than 1, so an index of 1 or below
            // adds nothing.
            if (config.BackupSetIndex > 1)
            {
                cli.Arguments.Add(CliOption.BackupSet, config.BackupSetIndex.ToString());
            }

            GenericCliArgProcess(config, cli, scriptGenerator);
        }

        /// <summary>
        /// Restore options are gated to Restore or InstantRestore, so a verify config passing
        /// through gets only RetryReads and the shared options from this method.
        /// GenericRestoreCliArgProcess runs last.
        /// </summary>
        internal static void RestoreCliArgProcess(RestoreOperationConfig config, CommandLineBuilder cli, IScriptGenerator scriptGenerator)
        {
            if (config.DisconnectBeforeRestore)
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.DisconnectUsers);
                }
            }
            // LoadDelay applies only to plain restores driven by log shipping or a restore policy,
            // and only when positive.
            if (config.LoadDelay > 0 && config.OperationType == OperationType.Restore)
            {
                if (config.IsLogShippingOperation || config.IsRestorePolicyOperation)
                {
                    cli.Arguments.Add(CliOption.LoadDelay, config.LoadDelay.ToString());
                }                
            }
            if (config.RestoreReplace)
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.Replace);
                }
            }

            // DateTime.MinValue means no stop time. The value is rendered with DateTime.ToString,
            // so its format follows the current culture.
            if (config.RestoreStopAt != DateTime.MinValue)
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.StopAt, config.RestoreStopAt.ToString());
                }
            }
            if (!string.IsNullOrEmpty(config.RestoreStopAtMark))
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.StopAtMark, config.RestoreStopAtMark);
                }
            }
            if (!string.IsNullOrEmpty(config.RestoreStopBeforeMark))
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.StopBeforeMark, config.RestoreStopBeforeMark);
                }
            }
            // Depends on the two checks above having already run: After is emitted only when this
            // builder now contains StopAtMark or StopBeforeMark.
            if ((cli.Arguments.Contains(CliOption.StopAtMark) || cli.Arguments.Contains(CliOption.StopBeforeMark)) && config.RestoreStopMarkAfterDate != DateTime.MinValue)
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.After, config.RestoreStopMarkAfterDate.ToString());
                }
            }
            if (config.KeepReplication)
            {
                if (config.OperationType == OperationType.Restore || config.OperationType == OperationType.InstantRestore)
                {
                    cli.Arguments.Add(CliOption.KeepReplication);
                }
            }

            if (!config.IoRetrySettings.Equals(IoErrorRetrySettings.Default))
            {
                string[] args = new string[3]{ config.IoRetrySettings.RetryInterval.ToString(), 
                                    config.IoRetrySettings.RetrySeconds.ToString(),
                                    Convert.ToString(config.IoRetrySettings.TotalRetrySeconds / 60)};
                // Same three-value layout as RetryWrites, with the total converted to whole
                // minutes. GenericCliProcess removes it if restore network retry is unsupported.
                cli.Arguments.Add(CliOption.RetryReads, args);
            }
            GenericRestoreCliArgProcess(config, cli, scriptGenerator);
        }

        internal static void VerifyCliArgProcess(VerifyOperationConfig config, CommandLineBuilder cli, IScriptGenerator scriptGenerator)
        {            
            // Verify uses exactly the restore mapping. Its gates on operation type keep the
            // restore-only options out.
            RestoreCliArgProcess(config, cli, scriptGenerator);
        }

        internal static void InstantRestoreCliArgProcess(InstantRestoreOperationConfig config, CommandLineBuilder cli, IScriptGenerator scriptGenerator)
        {
            RestoreCliArgProcess(config, cli, scriptGenerator);
            foreach (MediaSetInfo mediaSet in config.AdditionalMediaSets)
            {
                // Each additional media set follows the main config's options as a group. A
                // differential set gets Diff, and any other backup type gets Log, followed by that
                // set's file, moves, stripes, set index and password.
                cli.Arguments.Add(mediaSet.BackupType == BackupType.Differential ? CliOption.Diff : CliOption.Log, mediaSet.BackupFilename);
                foreach (DatabaseFile file in mediaSet.DatabaseFiles)
                {
                    cli.Arguments.Add(CliOption.Move, file.LogicalFilename, file.MovePhysicalFilename);
                }
                foreach (string filename in mediaSet.StripedBackupFiles)
                {
                    cli.Arguments.Add(CliOption.BackupFile, filename);
                }
                if (mediaSet.BackupSetIndex > 1)
                {
                    cli.Arguments.Add(CliOption.BackupSet, mediaSet.BackupSetIndex.ToString());
                }
                if (!string.IsNullOrEmpty(mediaSet.EncryptionPrivateKey))
                {
                    // The media set's password is encrypted with the parent config's FIPS flag. In
                    // repository mode it is stripped along with the other restore passwords.
                    cli.Arguments.Add(CliOption.EncryptedRestorePassword, EncryptionHelper.EncryptRestorePassword(mediaSet.EncryptionPrivateKey, config.InternalFipsEncryptionRequired));
                }
            }
            if (config.NoChecksum)
            {
                cli.Arguments.Add(CliOption.NoChecksum);
            }
        }

        /// <summary>
        /// Collects the option tokens the CliVersion cannot accept, then deletes every matching
        /// argument. Olr is decided by comparing the version with Titan directly, while the others
        /// use feature checks.
        /// </summary>
        internal static void GenericCliProcess(CommandLineBuilder cmd, IScriptGenerator scriptGenerator)
        {
            List<CommandLineArgumentToken> optionalNegatives = new List<CommandLineArgumentToken>();

            if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.Mirroring, scriptGenerator.CliVersion))
            {
                optionalNegatives.Add(CliOption.MirrorFile);
            }
            if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.Notifications, scriptGenerator.CliVersion))
            {
                optionalNegatives.Add(CliOption.MailTo);
            }
            if (scriptGenerator.CliVersion < SQLsafeVersion.Titan)
            {
                optionalNegatives.Add(CliOption.Olr);
            }
            if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.OperationSkipping, scriptGenerator.CliVersion))
            {
                optionalNegatives.Add(CliOption.NoSkip);
            }
            if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.CrossBlade, scriptGenerator.CliVersion))
            {
                optionalNegatives.Add(CliOption.VDB);
            }
            if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.BackupNetworkRetry, scriptGenerator.CliVersion))
            {
                optionalNegatives.Add(CliOption.RetryWrites);
            }
            if (!SQLsafeVersion.IsFeatureSupported(ProductFeature.RestoreNetworkRetry, scriptGenerator.CliVersion))
            {
                optionalNegatives.Add(CliOption.RetryReads);
            }

            foreach (CommandLineArgumentToken arg in optionalNegatives)
            {
                IList<CommandLineArgument> arguments = cmd.Arguments;
                // The index advances only when nothing was removed, so consecutive matching
                // arguments are all deleted without skipping any.
                for (int i = 0; i < arguments.Count; )
                {
                    if (arg.IsMatch(arguments[i].Name, false))
                    {
                        arguments.RemoveAt(i);
                    }
                    else
                    {
                        ++i;
                    }
                }
            }            
        }


        /// <summary>
        /// Removes a fixed set of nine credential and password tokens whatever the CliVersion,
        /// using the same in-place removal loop as GenericCliProcess.
        /// </summary>
        internal static void RepositorySpecificCliProcess(CommandLineBuilder cmd, IScriptGenerator scriptGenerator)
        {
            List<CommandLineArgumentToken> repoArgs = new List<CommandLineArgumentToken>();

            repoArgs.Add(CliOption.SecurityModel);
            repoArgs.Add(CliOption.SqlUsername);
            repoArgs.Add(CliOption.EncryptedSqlPassword);
            repoArgs.Add(CliOption.WindowsUsername);
            repoArgs.Add(CliOption.EncryptedWindowsPassword);
            repoArgs.Add(CliOption.EncryptedRestorePassword);
            repoArgs.Add(CliOption.TsmClientOwnerPassword);
            repoArgs.Add(CliOption.EncryptedTsmClientOwnerPassword);
            repoArgs.Add(CliOption.TsmIncludeInactive);

            foreach (CommandLineArgumentToken arg in repoArgs)
            {
                IList<CommandLineArgument> arguments = cmd.Arguments;
                for (int i = 0; i < arguments.Count; )
                {
                    if (arg.IsMatch(arguments[i].Name, false))
                    {
                        arguments.RemoveAt(i);
                    }
                    else
                    {
                        ++i;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a text TSM option. A null or non-string value adds nothing, because the as-cast
        /// yields null. The isEncrypted flag here only stops lowercasing.
        /// </summary>
        private static void GenericCliArgProcess(OperationConfig config, CommandLineArgumentToken arg, TSMOption option, CommandLineBuilder cli, bool isEncrypted, Version cliVersion)
        {
            string value = config.StorageConfigOptions[option] as string;
            if (!string.IsNullOrEmpty(value))
            {
                if (!isEncrypted)   //lowercase if not encrypted
                    value = value.ToLower();

                //special handling for TSM password versions
                if ((option == TSMOption.ClientOwnerPassword) && SQLsafeVersion.IsFeatureSupported(ProductFeature.EncryptedTSMPassword, cliVersion))
                {
                    // On CLI versions with encrypted TSM password support, the encrypted form
                    // replaces the plain token. The early return keeps the plain password from
                    // also being added.
                    cli.Arguments.Add(CliOption.EncryptedTsmClientOwnerPassword, EncryptionHelper.EncryptTsmClientOwnerPassword(value, config.InternalFipsEncryptionRequired));
                    return;
                }

                //special handling for TSM tcp and server address versions                
                if ((option == TSMOption.TcpPort || option == TSMOption.TcpServerAddress) &&
                    !SQLsafeVersion.IsFeatureSupported(ProductFeature.TSMServerAddressAndPort, cliVersion))
                {
                    //do nothing as we don't add to the cmd line version
                }
                else
                {
                    // Plain path: the token with the possibly lowercased value. TcpPort and
                    // TcpServerAddress reach here only on CLI versions that support them.
                    cli.Arguments.Add(arg, value);
                }
            }
        }

        private static void GenericCliArgProcess(OperationConfig config, CommandLineArgumentToken arg, TSMOption option, CommandLineBuilder cli)
        {
            try
            {
                // A null option adds nothing and true adds the bare flag. A non-boolean value
                // throws InvalidCastException, which is caught and logged at debug level so script
                // generation continues.
                if (config.StorageConfigOptions[option] != null && (bool)config.StorageConfigOptions[option])
                {
                    cli.Arguments.Add(arg);
                }
            }
            catch (InvalidCastException)
            {
                Logger.DebugFormat("TSM option \"{0}\" is not correctly defined.  Option is expected to be System.Boolean but instead is {1}.", option, config.StorageConfigOptions[option].GetType().FullName);
            }
        }

        private CommandLineArgumentToken GetOperationArgument(RestoreOperationConfig config)
        {
            // Verify is checked first, then instant restore, and plain restore is the fallback.
            if (config.OperationType == OperationType.Verify)
                return CliOption.VerifyAction;
            else if (config.IsInstantRestoreOperation)
                return CliOption.InstantRestoreAction;
            else
                return CliOption.RestoreAction;
        }
        #endregion

        /// <summary>
        /// Elaborates on the command text, finding the point where the executable ends,
        /// assuming that only characters associated with a file path will ever come before
        /// the cli executable name (ie it may be on a different drive, etc), with the addition
        /// of validating the leading quote mark if such a mark is present.  This is just putting a
        /// fence around path characters.
        /// </summary>
        /// <param name="command">The command text to scrape for the executable.</param>
        /// <returns>The executable portion of the command text. (ie the path)</returns>
        public static string ScrapeExecutablePath(string command)
        {
            if (string.IsNullOrEmpty(command))
                return null;

            // Finds the first occurrence of the executable name without regard to case. The end
            // index moves past the name and past one closing quote if one follows. For example,
            // "\"C:\A B\SQLsafeCmd.exe\" -x" gives "\"C:\A B\SQLsafeCmd.exe\"". No match returns
            // null.
            int pathEnd = command.IndexOf(DEFAULT_EXECUTABLE, StringComparison.OrdinalIgnoreCase);
            if (pathEnd > -1)
            {
                pathEnd += DEFAULT_EXECUTABLE.Length;
                if (command.Length > pathEnd && command[pathEnd] == '\"')
                    pathEnd++;
                return command.Substring(0, pathEnd).Trim();
            }

            return null;
        }

        public static string UpdateExecutablePath(string command, string newPath)
        {
            ArgumentHelper.AssertNotNullOrEmpty(command, "command");
            ArgumentHelper.AssertNotNullOrEmpty(newPath, "newPath");

            // When no executable is found the prefix is empty, IndexOf returns 0, and newPath is
            // simply prepended to the whole command. For example, "sqlsafecmd.exe backup db" with
            // newPath P gives P followed by " backup db". newPath is inserted without adding any
            // quotes.
            string executable = ScrapeExecutablePath(command) ?? String.Empty;
            string newCommand = newPath + command.Substring(command.IndexOf(executable, StringComparison.Ordinal) + executable.Length);

            return newCommand;
        }

        #region Predicates

        /// <summary>
        /// Predicate for ListHelper.Filter: keeps an argument only if the LogShipBackup parser
        /// defines its name. The two predicates below do the same for LogShipRestore and
        /// RestoreLast.
        /// </summary>
        static private bool isLogShippingBackupParam(CommandLineArgument arg)
        {
            return CliParsers.LogShipBackup.IsDefined(arg.Name);
        }
        static private bool isLogShippingRestoreParam(CommandLineArgument arg)
        {
            return CliParsers.LogShipRestore.IsDefined(arg.Name);
        }

        static private bool isRestorePolicyParam(CommandLineArgument arg)
        {
            return CliParsers.RestoreLast.IsDefined(arg.Name);
        }

        #endregion
    }
}
