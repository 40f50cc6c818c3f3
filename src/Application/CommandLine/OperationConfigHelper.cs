using System;
using System.Collections;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;


namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// Contains helper methods for the operation config classes which are initialized via the command line.
    /// </summary>
    public static class OperationConfigHelper
    {
        /// <summary>
        /// Tries to find the operation type in the <see cref="CommandLineArgument"/> representing the action handle
        /// and create the corresponding operation config type.
        /// </summary>
        /// <param name="actionArg">The argument for the action.</param>
        /// <param name="allArgs">All arguments to the sqlsafecmd.exe program.</param>
        /// <param name="config">On successful completion, contains an <see cref="OperationConfig"/>.</param>
        /// <returns>true if the operation argument is valid, false otherwise.</returns>
        public static bool TryCreateConfig(CommandLineArgument actionArg, CommandLineArgumentCollection allArgs,
                                           out OperationConfig config)
        {
            // Populate operation config argument
            if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.BackupAction.Name, CliOption.LogShipBackupAction.Name))
            {
                config = new BackupOperationConfig();
                PopulateConfig((BackupOperationConfig) config, actionArg, allArgs);
                return true;
            }
            if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.RestoreAction.Name, CliOption.LogShipRestoreAction.Name,
                                        CliOption.RestoreLastAction.Name))
            {
                // A restore action carrying the Instant option is built as an instant restore
                // config; it is still typed as RestoreOperationConfig so the same population path
                // handles both.
                config = allArgs.Contains(CliOption.Instant)
                             ? (RestoreOperationConfig) new InstantRestoreOperationConfig()
                             : new RestoreOperationConfig();
                // The cast picks the RestoreOperationConfig overload, which runs the shared,
                // restore-specific and instant restore steps together.
                PopulateConfig((RestoreOperationConfig) config, actionArg, allArgs);
                return true;
            }
            if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.InstantRestoreAction.Name))
            {
                config = new InstantRestoreOperationConfig();
                PopulateConfig((RestoreOperationConfig) config, actionArg, allArgs);
                return true;
            }
            if (ArgumentHelper.AnyMatch(actionArg.Name, CliOption.VerifyAction.Name))
            {
                config = new VerifyOperationConfig();
                // VerifyOperationConfig is populated through the restore overload, so it receives
                // restore options such as StopAt and Replace.
                PopulateConfig((RestoreOperationConfig) config, actionArg, allArgs);
                return true;
            }

            // Null is returned with false for an unknown action, so callers must check the result
            // before using the config.
            config = null;
            return false;
        }

        /// <summary>
        /// Parses all command line arguments and populates the operation option set with appropriate values.
        /// </summary>
        /// <param name="config">The operation configuration which defines the command line options.</param>
        /// <param name="actionArg">The argument which defines the selected <see cref="OperationHandle"/>.</param>
        /// <param name="allArgs">The set of all arguments provided to sqlsafecmd.exe.</param>
        private static void PopulateConfig(OperationConfig config, CommandLineArgument actionArg,
                                           CommandLineArgumentCollection allArgs)
        {
            ArgumentHelper.AssertNotNull(config, "config");
            ArgumentHelper.AssertNotNull(actionArg, "actionArg");
            ArgumentHelper.AssertNotNull(allArgs, "allArgs");

            // Get any diff file for instant restore
            if (config is InstantRestoreOperationConfig)
            {
                // The differential file and the log option apply only to instant restore; other
                // configs ignore these options.
                allArgs.ProcessFirst(CliOption.Diff, arg => { ((InstantRestoreOperationConfig) config).AdditionalMediaSets.Add(new MediaSetInfo(BackupType.Differential, arg.Value)); });
            }

            // Get log to read instant restore TSM options from
            if (config is InstantRestoreOperationConfig)
            {
                allArgs
                    .ProcessFirst(CliOption.Log, arg => { ((InstantRestoreOperationConfig) config).LogFile = arg.Value; });
            }

            // Get database backup file name[s]
            if (actionArg.Values.Count > 1)
            {
                // When the action has several values, the last one is taken as the backup file
                // name; with the database name alone, or no values, the name stays unset.
                config.BackupFilename = actionArg.Values[actionArg.Values.Count - 1];
            }
            allArgs.ProcessFirst(CliOption.BackupLocation, arg => { config.StorageType = arg.Value.ToStorageDevice(); });

            // Assign corresponding config props
            allArgs.ProcessFirst(CliOption.Server, arg => { config.BackupServer = arg.Value; });
            allArgs.ProcessFirst(CliOption.BackupSet, arg => { if (config is CommonRestoreOperationConfig) ((CommonRestoreOperationConfig) config).BackupSetIndex = arg.Value.ToInt32(); });
            allArgs.ProcessFirst(CliOption.BackupType, arg => { config.BackupType = arg.Value.ToBackupType(); });
            // ProcessFirst returns false when the option is absent, so the database name falls
            // back to the action argument's own value.
            if (!allArgs.ProcessFirst(CliOption.DatabaseName, arg => { config.DatabaseName = arg.Value; }))
            {
                config.DatabaseName = actionArg.Value;
            }
            allArgs.ProcessFirst(CliOption.Password, arg => { config.EncryptionPrivateKey = arg.Value; });
            allArgs.ProcessFirst(CliOption.EncryptedBackupPassword, arg => { config.EncryptionPrivateKey = arg.Value.ToEncryptedString(); });
            // Backup and restore encrypted passwords share one field; if both are given, the
            // restore one is applied second and wins.
            allArgs.ProcessFirst(CliOption.EncryptedRestorePassword,
                                 arg => { config.EncryptionPrivateKey = arg.Value.ToEncryptedString(); });
            allArgs.ProcessFirst(CliOption.EncryptionType, arg => { config.EncryptionType = arg.Value.ToSgEncryptionType(); });
            allArgs.ProcessFirst(CliOption.IncludeLogins, arg => { config.IncludeLogins = arg.Value.ToBoolean(); });
            allArgs.ProcessAll(CliOption.MailTo, arg => config.MailTo.Add(arg.Value));
            if (config is IVirtualDeviceConfig)
            {
                allArgs.ProcessFirst(CliOption.Threads,
                                     arg =>
                                     ((IVirtualDeviceConfig) config).NumberOfVirtualDevices = arg.Value.ToInt32());
            }
            allArgs
                .ProcessFirst(CliOption.RecoveryMode, arg => { config.RecoveryMode = arg.Value.ToRecoveryMode(); });
            SetSecurityModelAndCredentials(config, allArgs);
            // The option disables statistics, so its boolean value is inverted: a true value means
            // progress is not recorded.
            allArgs.ProcessFirst(CliOption.NoStatus, arg => { config.SendStatus = !arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.Checksum, arg => { config.SqlChecksum = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.ContinueAfterError,
                                 arg => { config.SqlContinueAfterError = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.ReadWriteFileGroups,
                                 arg => { config.SqlReadWriteFilegroups = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.InstanceName, arg => { config.SqlServerInstanceName = arg.Value; });
            SetTsmOptions(config.StorageConfigOptions, allArgs);
            // The backup file name doubles as a marker: when it matches the TSM option name, the
            // job goes to tape and the marker is cleared so it is never used as a real path.
            if (ArgumentHelper.AnyMatch(config.BackupFilename, CliOption.Tsm))
            {
                config.StorageProvider = StorageDeviceProvider.TSM;
                config.StorageType = StorageDevice.Tape;
                config.BackupFilename = null;
                // Disable CrossBlade
                config.CrossBladeEnabled = false;
            }
            else
            {
                // This overwrites any StorageType set from the BackupLocation option above, so
                // that option never reaches the final config.
                config.StorageType = StorageDevice.Disk;
            }

            // Walks every argument in command-line order instead of using ProcessFirst, so
            // repeated backup file options all add stripes.
            foreach (CommandLineArgument arg in allArgs)
            {
                if (CliOption.AdditionalBackupFile.IsMatch(arg.Name, false) || CliOption.BackupFile.IsMatch(arg.Name, false))
                {
                    // Once instant restore has at least one additional media set, striped files go
                    // to the last media set rather than the main config. Only the first value of
                    // each argument is taken here, while the main config takes all of its values.
                    if (config is InstantRestoreOperationConfig &&
                        ((InstantRestoreOperationConfig) config).AdditionalMediaSets.Count > 0)
                    {
                        ((InstantRestoreOperationConfig) config)
                            .AdditionalMediaSets[((InstantRestoreOperationConfig) config).AdditionalMediaSets.Count - 1]
                            .StripedBackupFiles.Add(arg.Value);
                    }
                    else
                    {
                        config.StripedBackupFiles.AddRange(arg.Values);
                    }
                }
            }

            allArgs
                .ProcessFirst(CliOption.UndoFile, arg => { config.UndoFilename = arg.Value; });
            SetWindowsAuthOptions(config, allArgs);
            // Instant
            allArgs.ProcessFirst(CliOption.Policy, arg => { config.PolicyGuid = new Guid(arg.Value); });
            allArgs.ProcessFirst(CliOption.VDB, arg => { config.VDBFile = arg.Value; });
            // Instant restore keeps its own NoChecksum flag, and the NoChecksum option can only
            // set it.
            if (config is InstantRestoreOperationConfig)
            {
                allArgs.ProcessFirst(CliOption.NoChecksum,
                                     arg => { ((InstantRestoreOperationConfig) config).NoChecksum = true; });
            }
        }

        /// <summary>
        /// Parses all command line arguments and populates the backup option set with appropriate values.
        /// </summary>
        /// <param name="config">The backup configuration which defines the command line options.</param>
        /// <param name="actionArg">The argument which defines the selected <see cref="OperationHandle"/>.</param>
        /// <param name="allArgs">The set of all arguments provided to sqlsafecmd.exe.</param>
        public static void PopulateConfig(BackupOperationConfig config, CommandLineArgument actionArg,
                                          CommandLineArgumentCollection allArgs)
        {
            // The shared options come first, because the TruncateOnly check below reads
            // BackupFilename after the shared step has set it.
            PopulateConfig((OperationConfig) config, actionArg, allArgs);
            allArgs.ProcessFirst(CliOption.BackupDescription, arg => { config.BackupSetDescription = arg.Value; });
            allArgs.ProcessFirst(CliOption.BackupName, arg => { config.BackupSetName = arg.Value; });
            allArgs.ProcessFirst(CliOption.NoTruncate, arg => { config.BackupLogNoTruncate = arg.Value.ToBoolean(); });
            // Like the TSM marker, a file name matching TruncateOnly is treated as a flag and
            // cleared instead of being used as a path.
            if (ArgumentHelper.AnyMatch(config.BackupFilename, CliOption.TruncateOnly))
            {
                config.BackupLogTruncateOnly = true;
                config.BackupFilename = null;
            }
            else
            {
                config.BackupLogTruncateOnly = false;
            }
            allArgs.ProcessFirst(CliOption.Delete, arg => { config.DeleteBackupsOlderThan = arg.Value; });
            allArgs.ProcessFirst(CliOption.DeleteMirror, arg => { config.DeleteMirrorBackupsOlderThan = arg.Value; });
            allArgs.ProcessFirst(CliOption.FailOnMirrorError,
                                 arg => { config.FailOnMirrorError = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.Overwrite, arg => { config.InitBackupArchive = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.Init, arg => { config.InitBackupArchive = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.Verify, arg => { config.VerifyBackup = arg.Value.ToBoolean(); });
            allArgs.ProcessAll(CliOption.MirrorFile, arg => config.MirrorBackupFiles.Add(arg.Value));
            allArgs.ProcessFirst(CliOption.NoSkip, arg => { config.NoSkip = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.MaxTransferSize, arg => { config.MaxTransferSize = arg.Value.ToInt32(); });
            allArgs.ProcessFirst(CliOption.NumBuffers, arg => { config.NumberOfBuffers = arg.Value.ToInt32(); });
            allArgs.ProcessFirst(CliOption.TransferBlockSize,
                                 arg => { config.TransferBlockSize = arg.Value.ToInt32(); });
            allArgs.ProcessFirst(CliOption.CompressionLevel,
                                 arg => { config.CompressionLevel = arg.Value.ToCompressionLevel(); });
            allArgs.ProcessFirst(CliOption.CopyOnly, arg => { config.SqlCopyOnlyBackup = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.NoWrite, arg => { config.NoWrite = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.RetryWrites, arg => { config.IoRetrySettings = arg.ToIoErrorRetrySettings(); });
        }

        // Need this method so that we have knowledge of the action on the InstantRestoreAction argument
        // processing so we can use a different parsing method for an instant restore of an automatically-
        // mounted media set
        #region IR automount

        /// <summary>
        /// Populates the config with command line arguments.
        /// </summary>
        /// <param name="config">The <see cref="CommonRestoreOperationConfig"/> to populate.</param>
        /// <param name="actionArg">Contains the selected <see cref="OperationHandle"/>.</param>
        /// <param name="allArgs">Contains all command line arguments given by the user.</param>
        /// <exception cref="ArgumentNullException">If any parameter is null.</exception>
        /// <exception cref="ArgumentException">If any argument is malformed.</exception>
        private static void PopulateConfig(CommonRestoreOperationConfig config, CommandLineArgument actionArg,
                                           CommandLineArgumentCollection allArgs)
        {
            // Instant restore arguments are split into one collection per backup set, and the
            // shared population runs once per set. Later passes overwrite single-valued fields, so
            // for those the last set wins, while list fields such as MailTo and StripedBackupFiles
            // grow with every pass.
            if (config is InstantRestoreOperationConfig)
            {
                List<CommandLineArgumentCollection> irArgsCollection = allArgs.SplitIntoBackupSets();

                foreach (CommandLineArgumentCollection tempArgs in irArgsCollection)
                    PopulateConfig((OperationConfig) config, actionArg, tempArgs);
            }
            else
            {
                PopulateConfig((OperationConfig) config, actionArg, allArgs);
            }
        }

        #endregion IR automount

        /// <summary>
        /// Parses all command line arguments and populates the restore option set with appropriate values.
        /// </summary>
        /// <param name="config">The restore configuration which defines the command line options.</param>
        /// <param name="actionArg">The argument which defines the selected <see cref="OperationHandle"/>.</param>
        /// <param name="allArgs">The set of all arguments provided to sqlsafecmd.exe.</param>
        public static void PopulateConfig(RestoreOperationConfig config, CommandLineArgument actionArg,
                                          CommandLineArgumentCollection allArgs)
        {
            // The shared and instant restore population runs before these restore options, so
            // values set here are not overwritten by that pass.
            PopulateConfig((CommonRestoreOperationConfig) config, actionArg, allArgs);
            // Date and Time
            allArgs
                .ProcessFirst(CliOption.Age, arg =>
                {
                    DateTime time;
                    // An unparsable time is ignored silently, leaving RestoreStopAt unchanged
                    // rather than raising an error.
                    if (ParseDateTimeArg(arg, out time))
                    {
                        config.RestoreStopAt = time;
                    }
                });
            allArgs.ProcessFirst(CliOption.DisconnectUsers,
                                 arg => { ((RestoreOperationConfig) config).DisconnectBeforeRestore = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.LoadDelay,
                                 arg => { ((RestoreOperationConfig) config).LoadDelay = arg.Value.ToInt32(); });
            allArgs.ProcessFirst(CliOption.Replace,
                                 arg => { config.RestoreReplace = arg.Value.ToBoolean(); });
            // StopAt is applied after Age and writes the same RestoreStopAt, so when both are
            // given StopAt wins.
            allArgs
                .ProcessFirst(CliOption.StopAt, arg =>
                {
                    DateTime time;
                    if (ParseDateTimeArg(arg, out time))
                    {
                        config.RestoreStopAt = time;
                    }
                });
            allArgs.ProcessFirst(CliOption.StopAtMark,
                                 arg => { ((RestoreOperationConfig) config).RestoreStopAtMark = arg.Value; });
            allArgs.ProcessFirst(CliOption.StopBeforeMark,
                                 arg => { ((RestoreOperationConfig) config).RestoreStopBeforeMark = arg.Value; });
            allArgs.ProcessFirst(CliOption.After, arg =>
            {
                DateTime time;
                if (ParseDateTimeArg(arg, out time))
                {
                    ((RestoreOperationConfig) config).RestoreStopMarkAfterDate = time;
                }
            });
            allArgs.ProcessFirst(CliOption.KeepReplication,
                                 arg => { config.KeepReplication = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.IncludeSubdirs,
                                 arg => { config.MoveLocationsIncludeSubDirectories = arg.Value.ToBoolean(); });
            allArgs.ProcessFirst(CliOption.RetryReads, arg => { config.IoRetrySettings = arg.ToIoErrorRetrySettings(); });
            if (config is InstantRestoreOperationConfig)
            {
                allArgs.ProcessFirst(CliOption.Wait,
                                     arg => { ((InstantRestoreOperationConfig) config).WaitInMinutes = arg.Value.ToInt32(); });
            }
        }

        /// <summary>
        /// Reads the given dictionary for TSM options and corresponding <see cref="CliOption"/>s.
        /// </summary>
        /// <param name="options">The set of options to add valid options to.</param>
        /// <param name="args">The command line arguments which also contains potential TSM options.</param>
        /// <exception cref="ArgumentNullException">options is null.</exception>
        public static void SetTsmOptions(IDictionary options, CommandLineArgumentCollection args)
        {
            args.ProcessFirst(CliOption.TsmClientOwnerName,
                              arg => options[TsmOptionNames.TSM_BADM_OWNER] = arg.Value);
            args.ProcessFirst(CliOption.TsmFileSpace,
                              arg => options[TsmOptionNames.TSM_BADM_FSPACE] = arg.Value);
            args.ProcessFirst(CliOption.TsmClientOwnerPassword,
                              arg => options[TsmOptionNames.TSM_OWNERPASSWORD] = arg.Value);
            // The plain and encrypted owner passwords share one key; the encrypted one is
            // processed second and replaces the plain one when both are present.
            args.ProcessFirst(CliOption.EncryptedTsmClientOwnerPassword,
                              arg => options[TsmOptionNames.TSM_OWNERPASSWORD] = arg.Value);
            args.ProcessFirst(CliOption.TsmConfigFile,
                              arg => options[TsmOptionNames.TSM_CONFIG] = arg.Value);
            args.ProcessFirst(CliOption.TsmHighLevel,
                              arg => options[TsmOptionNames.TSM_BADM_HLQ] = arg.Value);
            args.ProcessFirst(CliOption.TsmLowLevel,
                              arg => options[TsmOptionNames.TSM_BADM_LLQ] = arg.Value);
            args.ProcessFirst(CliOption.TsmIncludeInactive,
                              arg => options[TsmOptionNames.TSM_BADM_INACTIVE] = arg.Value);
            args.ProcessFirst(CliOption.TsmId,
                              arg => options[TsmOptionNames.TSM_BADM_ID] = arg.Value);
            args.ProcessFirst(CliOption.TsmManagementClass,
                              arg => options[TsmOptionNames.TSM_BADM_MC] = arg.Value);
            args.ProcessFirst(CliOption.TsmTcpServerAddress,
                              arg => options[TsmOptionNames.TSM_SERVER_ADDRESS] = arg.Value);
            args.ProcessFirst(CliOption.TsmTcpPort,
                              arg => options[TsmOptionNames.TSM_BADM_TCPPORT] = arg.Value);
        }

        /// <summary>
        /// Checks for Windows authentication credentials.
        /// </summary>
        /// <param name="config">The <see cref="OperationConfig"/> instance to set credentials for.</param>
        /// <param name="args">The command line arguments to get credentials from.</param>
        public static void SetWindowsAuthOptions(OperationConfig config, CommandLineArgumentCollection args)
        {
            args.ProcessFirst(CliOption.WindowsUsername, arg => config.WindowsUsername = arg.Value);
            args.ProcessFirst(CliOption.WindowsPassword, arg => config.WindowsPassword = arg.Value);
            // The encrypted form is processed after the plain password and overrides it when both
            // are supplied.
            args.ProcessFirst(CliOption.EncryptedWindowsPassword,
                              arg => config.WindowsPassword = arg.Value.ToEncryptedString());

            // A password without a user name is dropped, so a password is never kept on its own.
            if (null == config.WindowsUsername)
            {
                config.WindowsPassword = null;
            }
        }

        /// <summary>
        /// Checks for sql server / instant restore runtime authentication credentials.
        /// </summary>
        /// <param name="config">The <see cref="OperationConfig"/> instance to set credentials for.</param>
        /// <param name="args">The command line arguments to get credentials from.</param>
        internal static void SetSecurityModelAndCredentials(OperationConfig config, CommandLineArgumentCollection args)
        {
            args.ProcessFirst(CliOption.SecurityModel, arg => config.SecurityModel = arg.Value.ToSecurityModel());

            // SQL credentials are read only for user security or the installer config action;
            // otherwise any earlier values are cleared.
            if (config.SecurityModel == SecurityModel.User || args.Contains(CliOption.InstallerConfigAction))
            {
                args.ProcessFirst(CliOption.SqlUsername,
                                  arg => config.SqlServerUsername = arg.Value);
                args.ProcessFirst(CliOption.SqlPassword,
                                  arg => config.SqlServerPassword = arg.Value);
                // The encrypted SQL password follows the plain one and replaces it when both are
                // present.
                args.ProcessFirst(CliOption.EncryptedSqlPassword,
                                  arg => config.SqlServerPassword = arg.Value.ToEncryptedString());
            }
            else
            {
                config.SqlServerUsername = null;
                config.SqlServerPassword = null;
            }
        }

        /// <summary>
        /// Returns false with DateTime.MinValue when the argument has no values or more than two.
        /// </summary>
        private static bool ParseDateTimeArg(CommandLineArgument a, out DateTime result)
        {
            // parses strings like "Sep 1, 2008 11:53 PM" into a datetime
            if (a.Values.Count == 2)
            {
                // Two values are joined with a space, so a date and a time written as separate
                // tokens, for example "9/1/2008" and "11:53", become "9/1/2008 11:53". Parsing
                // uses the current culture.
                return DateTime.TryParse(a.Values[0] + " " + a.Values[1], out result);
            }
            // parses a date string
            if (a.Values.Count == 1)
            {
                return DateTime.TryParse(a.Value, out result);
            }
            result = DateTime.MinValue;
            return false;
        }
    }
}
