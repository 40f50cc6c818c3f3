/*
 * Defines the console program's command-line vocabulary as shared objects: action and option names
 * as tokens, and keyword sets for option values. CommandLineValueExtensions reads values back
 * through these keyword sets. CliParser holds the tokens one action accepts and answers whether an
 * argument name is among them. CliParsers builds three such parsers by joining a shared option
 * list, a restore option list and each action's own extras. Because every field is static, one set
 * of instances serves all callers.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// The actions, options and keywords of the console program's command line. An action is a
    /// bare word, an option is a dash and its name; a keyword set's first entry is the form
    /// written to command lines.
    /// </summary>
    public static class CliOption
    {
        #region Actions

        /// <summary>
        /// Actions are bare words with no dash. No token in this class is given aliases, so
        /// matching uses the name alone.
        /// </summary>
        public static readonly CommandLineArgumentToken BackupAction = new CommandLineArgumentToken("Backup");
        public static readonly CommandLineArgumentToken LogShipBackupAction = new CommandLineArgumentToken("LogShipBackup");
        public static readonly CommandLineArgumentToken RestoreAction = new CommandLineArgumentToken("Restore");
        public static readonly CommandLineArgumentToken LogShipRestoreAction = new CommandLineArgumentToken("LogShipRestore");
        public static readonly CommandLineArgumentToken RestoreLastAction = new CommandLineArgumentToken("RestoreLast");
        public static readonly CommandLineArgumentToken InstantRestoreAction = new CommandLineArgumentToken("InstantRestore");
        public static readonly CommandLineArgumentToken VerifyAction = new CommandLineArgumentToken("Verify");
        public static readonly CommandLineArgumentToken InstallerConfigAction = new CommandLineArgumentToken("InstallerConfig");

        #endregion

        #region Options

        /// <summary>
        /// Each option name carries its leading dash. CommandLineBuilder.ToString writes Name
        /// unchanged, so the dash on a generated command line comes from here.
        /// </summary>
        public static readonly CommandLineArgumentToken After = new CommandLineArgumentToken("-After");
        public static readonly CommandLineArgumentToken Age = new CommandLineArgumentToken("-Age");
        public static readonly CommandLineArgumentToken AdditionalBackupFile = new CommandLineArgumentToken("-AdditionalBackupFile");
        public static readonly CommandLineArgumentToken BackupDescription = new CommandLineArgumentToken("-BackupDescription");
        public static readonly CommandLineArgumentToken BackupFile = new CommandLineArgumentToken("-BackupFile");
        public static readonly CommandLineArgumentToken BackupLocation = new CommandLineArgumentToken("-BackupLocation");
        public static readonly CommandLineArgumentToken BackupName = new CommandLineArgumentToken("-BackupName");
        public static readonly CommandLineArgumentToken BackupSet = new CommandLineArgumentToken("-BackupSet");
        /// <summary>
        /// Inside CliOption the name BackupType means this field and not the enum. The same holds
        /// for SecurityModel, CompressionLevel, EncryptionType and RecoveryMode, so code added to
        /// this class needs the enum's full name.
        /// </summary>
        public static readonly CommandLineArgumentToken BackupType = new CommandLineArgumentToken("-BackupType");
        public static readonly CommandLineArgumentToken Checksum = new CommandLineArgumentToken("-Checksum");
        public static readonly CommandLineArgumentToken CompressionLevel = new CommandLineArgumentToken("-CompressionLevel");
        public static readonly CommandLineArgumentToken ContinueAfterError = new CommandLineArgumentToken("-ContinueAfterError");
        public static readonly CommandLineArgumentToken CopyOnly = new CommandLineArgumentToken("-CopyOnly");
        public static readonly CommandLineArgumentToken DatabaseFilename = new CommandLineArgumentToken("-DatabaseFilename");
        public static readonly CommandLineArgumentToken DatabaseName = new CommandLineArgumentToken("-DatabaseName");
        public static readonly CommandLineArgumentToken Delete = new CommandLineArgumentToken("-Delete");
        public static readonly CommandLineArgumentToken DeleteMirror = new CommandLineArgumentToken("-DeleteMirror");
        /// <summary>
        /// CommandLineArgumentCollection.SplitIntoBackupSets starts a new set at every argument
        /// matching -Diff or -Log. Changing either text changes where restore arguments split.
        /// </summary>
        public static readonly CommandLineArgumentToken Diff = new CommandLineArgumentToken("-Diff");
        public static readonly CommandLineArgumentToken DisconnectUsers = new CommandLineArgumentToken("-DisconnectUsers");
        public static readonly CommandLineArgumentToken EncryptedBackupPassword = new CommandLineArgumentToken("-EncryptedBackupPassword");
        public static readonly CommandLineArgumentToken EncryptedRestorePassword = new CommandLineArgumentToken("-EncryptedRestorePassword");
        public static readonly CommandLineArgumentToken EncryptedSqlPassword = new CommandLineArgumentToken("-EncryptedSqlPassword");
        public static readonly CommandLineArgumentToken EncryptedTsmClientOwnerPassword = new CommandLineArgumentToken("-EncryptedTsmClientOwnerPassword");
        public static readonly CommandLineArgumentToken EncryptedWindowsPassword = new CommandLineArgumentToken("-EncryptedWindowsPassword");
        public static readonly CommandLineArgumentToken EncryptionType = new CommandLineArgumentToken("-EncryptionType");
        public static readonly CommandLineArgumentToken Exclude = new CommandLineArgumentToken("-Exclude");
        public static readonly CommandLineArgumentToken FailOnMirrorError = new CommandLineArgumentToken("-FailOnMirrorError");
        public static readonly CommandLineArgumentToken IncludeLogins = new CommandLineArgumentToken("-IncludeLogins");
        public static readonly CommandLineArgumentToken IncludeSubdirs = new CommandLineArgumentToken("-IncludeSubdirs");
        public static readonly CommandLineArgumentToken Init = new CommandLineArgumentToken("-Init");
        public static readonly CommandLineArgumentToken Instant = new CommandLineArgumentToken("-Instant");
        public static readonly CommandLineArgumentToken InstanceName = new CommandLineArgumentToken("-InstanceName");
        public static readonly CommandLineArgumentToken KeepReplication = new CommandLineArgumentToken("-KeepReplication");
        public static readonly CommandLineArgumentToken LoadDelay = new CommandLineArgumentToken("-LoadDelay");
        public static readonly CommandLineArgumentToken Log = new CommandLineArgumentToken("-Log");
        public static readonly CommandLineArgumentToken MailTo = new CommandLineArgumentToken("-MailTo");
        public static readonly CommandLineArgumentToken MaxTransferSize = new CommandLineArgumentToken("-MaxTransferSize");
        public static readonly CommandLineArgumentToken MirrorFile = new CommandLineArgumentToken("-MirrorFile");
        public static readonly CommandLineArgumentToken Move = new CommandLineArgumentToken("-Move");
        public static readonly CommandLineArgumentToken NoChecksum = new CommandLineArgumentToken("-NoChecksum");
        public static readonly CommandLineArgumentToken NoSkip = new CommandLineArgumentToken("-NoSkip");
        public static readonly CommandLineArgumentToken NoStatus = new CommandLineArgumentToken("-NoStatus");
        public static readonly CommandLineArgumentToken NoTruncate = new CommandLineArgumentToken("-NoTruncate");
        public static readonly CommandLineArgumentToken NoWrite = new CommandLineArgumentToken("-NoWrite");
        public static readonly CommandLineArgumentToken NumBuffers = new CommandLineArgumentToken("-NumBuffers");
        public static readonly CommandLineArgumentToken Olr = new CommandLineArgumentToken("-Olr");
        public static readonly CommandLineArgumentToken Overwrite = new CommandLineArgumentToken("-Overwrite");
        public static readonly CommandLineArgumentToken Password = new CommandLineArgumentToken("-Password");
        public static readonly CommandLineArgumentToken Policy = new CommandLineArgumentToken("-Policy");
        public static readonly CommandLineArgumentToken ReadWriteFileGroups = new CommandLineArgumentToken("-ReadWriteFileGroups");
        public static readonly CommandLineArgumentToken RecoveryMode = new CommandLineArgumentToken("-RecoveryMode");
        public static readonly CommandLineArgumentToken Replace = new CommandLineArgumentToken("-Replace");
        public static readonly CommandLineArgumentToken RetryReads = new CommandLineArgumentToken("-RetryReads");
        public static readonly CommandLineArgumentToken RetryWrites = new CommandLineArgumentToken("-RetryWrites");
        public static readonly CommandLineArgumentToken SecurityModel = new CommandLineArgumentToken("-SecurityModel");
        public static readonly CommandLineArgumentToken Server = new CommandLineArgumentToken("-Server");
        public static readonly CommandLineArgumentToken SqlPassword = new CommandLineArgumentToken("-SqlPassword");
        public static readonly CommandLineArgumentToken SqlUsername = new CommandLineArgumentToken("-SqlUsername");
        public static readonly CommandLineArgumentToken StopAt = new CommandLineArgumentToken("-StopAt");
        public static readonly CommandLineArgumentToken StopAtMark = new CommandLineArgumentToken("-StopAtMark");
        public static readonly CommandLineArgumentToken StopBeforeMark = new CommandLineArgumentToken("-StopBeforeMark");
        public static readonly CommandLineArgumentToken Threads = new CommandLineArgumentToken("-Threads");
        public static readonly CommandLineArgumentToken TransferBlockSize = new CommandLineArgumentToken("-TransferBlockSize");
        public static readonly CommandLineArgumentToken TsmClientOwnerName = new CommandLineArgumentToken("-TsmClientOwnerName");
        public static readonly CommandLineArgumentToken TsmClientOwnerPassword = new CommandLineArgumentToken("-TsmClientOwnerPassword");
        public static readonly CommandLineArgumentToken TsmConfigFile = new CommandLineArgumentToken("-TsmConfigFile");
        public static readonly CommandLineArgumentToken TsmFileSpace = new CommandLineArgumentToken("-TsmFileSpace");
        public static readonly CommandLineArgumentToken TsmHighLevel = new CommandLineArgumentToken("-TsmHighLevel");
        public static readonly CommandLineArgumentToken TsmId = new CommandLineArgumentToken("-TsmId");
        public static readonly CommandLineArgumentToken TsmIncludeInactive = new CommandLineArgumentToken("-TsmIncludeInactive");
        public static readonly CommandLineArgumentToken TsmLowLevel = new CommandLineArgumentToken("-TsmLowLevel");
        public static readonly CommandLineArgumentToken TsmManagementClass = new CommandLineArgumentToken("-TsmManagementClass");
        public static readonly CommandLineArgumentToken TsmTcpPort = new CommandLineArgumentToken("-TsmTcpPort");
        public static readonly CommandLineArgumentToken TsmTcpServerAddress = new CommandLineArgumentToken("-TsmTcpServerAddress");
        public static readonly CommandLineArgumentToken UndoFile = new CommandLineArgumentToken("-UndoFile");
        public static readonly CommandLineArgumentToken VDB = new CommandLineArgumentToken("-VDB");
        public static readonly CommandLineArgumentToken Verify = new CommandLineArgumentToken("-Verify");
        public static readonly CommandLineArgumentToken Wait = new CommandLineArgumentToken("-Wait");
        public static readonly CommandLineArgumentToken WindowsPassword = new CommandLineArgumentToken("-WindowsPassword");
        public static readonly CommandLineArgumentToken WindowsUsername = new CommandLineArgumentToken("-WindowsUsername");

        #endregion

        #region Keywords

        /// <summary>
        /// ToStorageDevice reads this keyword, or "Tape", as StorageDevice.Tape and any other value
        /// as File.
        /// </summary>
        public const string Tsm = "TSM";
        public const string TruncateOnly = "TruncateOnly";

        /// <summary>
        /// In each keyword set the first entry is the one written, and every entry is accepted when
        /// read. For example, ToBackupType reads both "Differential" and "Diff" as
        /// BackupType.Differential, while only "Differential" is written.
        /// </summary>
        public static readonly string[] BackupType_Full = { "Full" };
        public static readonly string[] BackupType_Diff = { "Differential", "Diff" };
        public static readonly string[] BackupType_Log = { "Log" };
        public static readonly string[] BackupType_File = { "File" };

        /// <summary>
        /// ToCompressionLevel maps these sets by position onto CompressionLevel values, so "0" and
        /// "None" both read as CompressionLevel.None.
        /// </summary>
        public static readonly string[] CompressionLevel_0 = { "0", "None" };
        public static readonly string[] CompressionLevel_1 = { "1" };
        public static readonly string[] CompressionLevel_2 = { "2" };
        public static readonly string[] CompressionLevel_3 = { "3" };
        public static readonly string[] CompressionLevel_4 = { "4" };
        /// <summary>
        /// The keyword names differ from the enum names: "ISpeed" reads as CompressionLevel.DEFAULT
        /// and "ISize" as AdaptiveNRVSize.
        /// </summary>
        public static readonly string[] CompressionLevel_ISpeed = { "ISpeed" };
        public static readonly string[] CompressionLevel_ISize = { "ISize" };

        /// <summary>
        /// ToSgEncryptionType maps these to EncryptionType members with different names. For
        /// example, "AESFIPS" reads as AES_128_CAPI_ATLAS and "Rijndael" as AES_128_CAPI.
        /// </summary>
        public static readonly string[] EncryptionType_AES_128 = { "AES128" };
        public static readonly string[] EncryptionType_AES_256 = { "AES256" };
        public static readonly string[] EncryptionType_AES_FIPS = { "AESFIPS" };
        public static readonly string[] EncryptionType_Rijndael = { "Rijndael" };
        public static readonly string[] EncryptionType_RC2 = { "RC2" };
        public static readonly string[] EncryptionType_DES = { "DES" };
        public static readonly string[] EncryptionType_TripleDES = { "TripleDES", "3DES" };

        /// <summary>
        /// There is no set for plain recovery. ToRecoveryMode returns RecoveryMode.Recovery for any
        /// value matching neither of these sets.
        /// </summary>
        public static readonly string[] RecoveryMode_NoRecovery = { "NoRecovery" };
        public static readonly string[] RecoveryMode_Standby = { "Standby" };

        /// <summary>
        /// ToSecurityModel reads "User" or "SQL" as SecurityModel.User and every other value as
        /// Integrated.
        /// </summary>
        public static readonly string[] SecurityModel_User = { "User", "SQL" };
        /// <summary>
        /// This is the only keyword listed for the -VDB option.
        /// </summary>
        public static readonly string[] VDB_Args = { "Off" };

        public static readonly string[] MailTo_OnSuccess = { "OnSuccess" };
        public static readonly string[] MailTo_OnWarning = { "OnWarning" };
        public static readonly string[] MailTo_OnError = { "OnError" };
        public static readonly string[] MailTo_OnCancel = { "OnCancel" };
        public static readonly string[] MailTo_OnSkip = { "OnSkip" };

        #endregion
    }

    /// <summary>
    /// The options one action of the console program accepts.
    /// </summary>
    public sealed class CliParser
    {
        /// <summary>
        /// The constructor stores the array it is given by reference. A caller that passes its own
        /// array and later changes it also changes what this parser accepts.
        /// </summary>
        private readonly CommandLineArgumentToken[] tokens;

        /// <summary>
        /// Called with no tokens, params yields an empty array, and IsDefined then returns false
        /// for every name.
        /// </summary>
        public CliParser(params CommandLineArgumentToken[] tokens)
        {
            this.tokens = tokens;
        }

        /// <summary>
        /// Gets whether the action accepts an argument of this name.
        /// </summary>
        public bool IsDefined(string argumentName)
        {
            // IsMatch is asked for a case-insensitive match against each token's name and aliases;
            // the first hit returns true.
            return Array.Exists(tokens, t => t.IsMatch(argumentName, false));
        }
    }

    /// <summary>
    /// The parsers of the actions whose scripts are filtered to what they accept.
    /// </summary>
    public static class CliParsers
    {
        /// <summary>
        /// Every parser below accepts these options. Static fields initialize in text order, so
        /// this array and restore must stay above the parsers. Moved below them, Join would receive
        /// null, the List constructor would throw, and the type initializer would fail.
        /// </summary>
        private static readonly CommandLineArgumentToken[] shared =
        {
            CliOption.BackupLocation, CliOption.Server, CliOption.InstanceName, CliOption.DatabaseName, CliOption.MailTo,
            CliOption.Threads, CliOption.SecurityModel, CliOption.SqlUsername, CliOption.EncryptedSqlPassword, CliOption.NoStatus,
            CliOption.ContinueAfterError, CliOption.WindowsUsername, CliOption.EncryptedWindowsPassword, CliOption.Policy,
            CliOption.TsmClientOwnerName, CliOption.TsmClientOwnerPassword, CliOption.EncryptedTsmClientOwnerPassword,
            CliOption.TsmConfigFile, CliOption.TsmFileSpace, CliOption.TsmHighLevel, CliOption.TsmLowLevel, CliOption.TsmId,
            CliOption.TsmManagementClass, CliOption.TsmTcpServerAddress, CliOption.TsmTcpPort,
        };

        /// <summary>
        /// Options added only by the two restore-side parsers.
        /// </summary>
        private static readonly CommandLineArgumentToken[] restore =
        {
            CliOption.EncryptedRestorePassword, CliOption.RecoveryMode, CliOption.UndoFile, CliOption.DisconnectUsers,
            CliOption.LoadDelay, CliOption.Move, CliOption.RetryReads, CliOption.KeepReplication,
        };

        /// <summary>
        /// The action token is in the list as well, so IsDefined returns true for the action word
        /// as well as for its options.
        /// </summary>
        public static readonly CliParser LogShipBackup = new CliParser(Join(shared, CliOption.LogShipBackupAction,
            CliOption.EncryptedBackupPassword, CliOption.EncryptionType, CliOption.BackupType, CliOption.RecoveryMode,
            CliOption.Checksum, CliOption.BackupFile, CliOption.Delete, CliOption.DeleteMirror, CliOption.MirrorFile,
            CliOption.FailOnMirrorError, CliOption.CompressionLevel, CliOption.NoTruncate, CliOption.VDB, CliOption.RetryWrites));

        /// <summary>
        /// The inner Join receives restore as its params array directly, giving the shared options
        /// followed by the restore options. The outer Join then appends the action word.
        /// </summary>
        public static readonly CliParser LogShipRestore = new CliParser(Join(Join(shared, restore), CliOption.LogShipRestoreAction));

        /// <summary>
        /// Built the same way as LogShipRestore, with its own action word and -Replace added.
        /// </summary>
        public static readonly CliParser RestoreLast = new CliParser(Join(Join(shared, restore), CliOption.RestoreLastAction, CliOption.Replace));

        /// <summary>
        /// Returns a new array holding first's items, then second's. Duplicates are kept, which
        /// IsDefined tolerates because it only asks whether any token matches. A null first makes
        /// the List constructor throw ArgumentNullException.
        /// </summary>
        private static CommandLineArgumentToken[] Join(CommandLineArgumentToken[] first, params CommandLineArgumentToken[] second)
        {
            List<CommandLineArgumentToken> all = new List<CommandLineArgumentToken>(first);
            all.AddRange(second);
            return all.ToArray();
        }
    }

    /// <summary>
    /// What the script generator's output depends on.
    /// </summary>
    public interface IScriptGenerator
    {
        bool AllowExtendedServerNames { get; }
        Version CliVersion { get; }
    }
}
