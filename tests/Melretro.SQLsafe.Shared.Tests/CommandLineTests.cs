/*
 * Round-trips operation settings through generated command lines. Each test builds a backup,
 * restore, verify or instant-restore config and asks CliScriptGenerator for a script. It checks
 * fragments of the text, then rebuilds a config from that text through Parse and
 * OperationConfigHelper.TryCreateConfig and compares it with the original. Parse applies
 * Windows-style quote and backslash rules, so the generator's quoting and escaping are checked
 * from the reading side. Constructor flags, database and exclusion lists and CliVersion are varied
 * to show which arguments each mode adds, drops or rewrites.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    /// <summary>
    /// Tests share no state; DiskBackup returns a new config on each call, so a test may change it
    /// freely.
    /// </summary>
    public class CliScriptGeneratorTests
    {
        /// <summary>
        /// Splits a generated command line back into its action and options, as the console program's parser does.
        /// </summary>
        static readonly IList<string> NoList = null;

        /// <summary>
        /// Splits on spaces outside double quotes, then groups the tokens. The first token (the
        /// executable) is dropped and the second becomes the action argument. Each token starting
        /// with '-' opens a new argument, and any other token becomes a value of the most recent
        /// one. For example, exe Backup Sales "C:\backups\Sales full.safe" -Verify yields Backup
        /// with values Sales and the unquoted path, then -Verify with no value. A line with fewer
        /// than two tokens gives an empty collection.
        /// </summary>
        internal static CommandLineArgumentCollection Parse(string line)
        {
            List<string> words = new List<string>();
            // Null means no token is open; a quote creates the builder, so an empty quoted pair
            // still yields an empty token.
            StringBuilder word = null;
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // Counts the run of backslashes starting at i; the run only matters when a quote
                // follows it, otherwise each backslash is copied literally, one per pass.
                int slashes = 0;
                while (i + slashes < line.Length && line[i + slashes] == '\\') slashes++;
                if (slashes > 0 && i + slashes < line.Length && line[i + slashes] == '"')
                {
                    // 2n backslashes before a quote give n and the quote delimits; 2n+1 give n and a literal quote.
                    (word = word ?? new StringBuilder()).Append('\\', slashes / 2);
                    // Moves i to the last backslash so the loop's increment lands on the quote. An
                    // even run leaves that quote to toggle quoting, while an odd run appends it
                    // here and skips it with i++.
                    i += slashes - 1;
                    if (slashes % 2 == 1) { word.Append('"'); i++; }
                    continue;
                }
                if (c == '"') { quoted = !quoted; word = word ?? new StringBuilder(); continue; }
                // An unquoted space ends the current token; a run of spaces adds nothing because
                // word is already null.
                if (c == ' ' && !quoted) { if (word != null) words.Add(word.ToString()); word = null; continue; }
                (word = word ?? new StringBuilder()).Append(c);
            }
            // Flushes the last token, which has no trailing space to end it.
            if (word != null) words.Add(word.ToString());
            CommandLineArgumentCollection args = new CommandLineArgumentCollection();
            // Starts at 1 to skip the executable. The i == 1 case makes the action an argument
            // without a dash, so positional values after it (database, file) attach to the action
            // and args[args.Count - 1] always exists.
            for (int i = 1; i < words.Count; i++)
                if (i == 1 || words[i].StartsWith("-"))
                    args.Add(new CommandLineArgument(words[i]));
                else
                    args[args.Count - 1].Values.Add(words[i]);
            return args;
        }

        /// <summary>
        /// Parses a script and rebuilds its config, failing the test if the action is not
        /// recognised. args[0] is the action, and the whole collection, action included, is passed
        /// as the options.
        /// </summary>
        internal static OperationConfig RoundTrip(string line)
        {
            CommandLineArgumentCollection args = Parse(line.Trim());
            OperationConfig config;
            Assert.True(OperationConfigHelper.TryCreateConfig(args[0], args, out config));
            return config;
        }

        /// <summary>
        /// Sets nearly every backup option to a non-default value, so each one must show up in the
        /// script. The file name and description contain spaces to force quoting, and a new policy
        /// GUID per call keeps the -Policy check from matching a fixed value.
        /// </summary>
        static BackupOperationConfig DiskBackup()
        {
            BackupOperationConfig config = new BackupOperationConfig
            {
                DatabaseName = "Sales", BackupFilename = @"C:\backups\Sales full.safe", BackupServer = "HOST",
                SqlServerInstanceName = "INST", BackupType = BackupType.Differential, CompressionLevel = CompressionLevel.ZlibSmall,
                EncryptionType = EncryptionType.RC2_40_CAPI, EncryptionPrivateKey = "secret", SecurityModel = SecurityModel.User,
                SqlServerUsername = "sa", SqlServerPassword = "pw", WindowsUsername = @"DOMAIN\User", WindowsPassword = "winpw",
                BackupSetName = "nightly", BackupSetDescription = "a b", VerifyBackup = true, InitBackupArchive = true,
                DeleteOldArchives = true, DeleteArchiveScalar = 7, DeleteArchiveTimeframe = DeleteArchiveTimeframe.Weeks,
                DeleteOldMirrors = true, DeleteMirrorScalar = 2, DeleteMirrorTimeframe = DeleteArchiveTimeframe.Days,
                FailOnMirrorError = true, SqlCopyOnlyBackup = true, SqlChecksum = true, SqlContinueAfterError = true,
                SqlReadWriteFilegroups = true, IncludeLogins = true, CrossBladeEnabled = false, SendStatus = false,
                NumberOfVirtualDevices = 3, PolicyGuid = Guid.NewGuid(), IoRetrySettings = new IoErrorRetrySettings(5, 30, 600),
            };
            config.MirrorBackupFiles.Add(@"D:\mirror.safe");
            config.MailTo.Add("ops@example.com");
            return config;
        }

        [Fact]
        public void BackupScriptCarriesEverySettingAndParsesBack()
        {
            BackupOperationConfig config = DiskBackup();
            // NoList passes an explicit null database list, so the script names only the config's
            // own DatabaseName.
            string script = new CliScriptGenerator(false, false).GetScript(config, NoList, null);
            // Database and file are positional after the action, and the file name is quoted
            // because of its space.
            Assert.StartsWith("SQLsafeCmd.exe Backup Sales \"C:\\backups\\Sales full.safe\" -BackupDescription \"a b\" -BackupName nightly", script);
            // Server, instance and Windows user name appear lowercased. ZlibSmall is written as
            // compression level 3, and the retry setting's third value is written as 10 where the
            // config held 600.
            foreach (string part in new[] { "-Delete 7Weeks", "-DeleteMirror 2Days", "-FailOnMirrorError", "-Overwrite", "-MirrorFile D:\\mirror.safe",
                                            "-Verify", "-CompressionLevel 3", "-CopyOnly", "-VDB Off", "-RetryWrites 5 30 10", "-Server host",
                                            "-BackupType Differential", "-EncryptionType RC2", "-IncludeLogins", "-MailTo ops@example.com",
                                            "-Threads 3", "-SecurityModel User -SqlUsername sa", "-NoStatus", "-Checksum", "-ContinueAfterError",
                                            "-ReadWriteFileGroups", "-InstanceName inst", "-WindowsUsername domain\\user", "-Policy " + config.PolicyGuid })
                Assert.Contains(part, script);

            // Passwords and the encryption key are not among the checked fragments, yet they must
            // come back equal after parsing.
            BackupOperationConfig parsed = (BackupOperationConfig)RoundTrip(script);
            Assert.Equal(config.DatabaseName, parsed.DatabaseName);
            Assert.Equal(config.BackupFilename, parsed.BackupFilename);
            // The lowercasing seen in the script is not undone by parsing.
            Assert.Equal("host", parsed.BackupServer);
            Assert.Equal("inst", parsed.SqlServerInstanceName);
            Assert.Equal(BackupType.Differential, parsed.BackupType);
            // Compression comes back as LEVEL3 rather than ZlibSmall, so it is not compared with
            // the original value.
            Assert.Equal(CompressionLevel.LEVEL3, parsed.CompressionLevel);
            Assert.Equal(EncryptionType.RC2_40_CAPI, parsed.EncryptionType);
            Assert.Equal("secret", parsed.EncryptionPrivateKey);
            Assert.Equal(SecurityModel.User, parsed.SecurityModel);
            Assert.Equal("pw", parsed.SqlServerPassword);
            Assert.Equal("winpw", parsed.WindowsPassword);
            Assert.Equal("a b", parsed.BackupSetDescription);
            Assert.Equal("nightly", parsed.BackupSetName);
            Assert.True(parsed.DeleteOldArchives && parsed.DeleteOldMirrors);
            Assert.Equal(7, parsed.DeleteArchiveScalar);
            Assert.Equal(DeleteArchiveTimeframe.Weeks, parsed.DeleteArchiveTimeframe);
            Assert.Equal(DeleteArchiveTimeframe.Days, parsed.DeleteMirrorTimeframe);
            Assert.True(parsed.FailOnMirrorError && parsed.InitBackupArchive && parsed.VerifyBackup && parsed.SqlCopyOnlyBackup);
            Assert.True(parsed.SqlChecksum && parsed.SqlContinueAfterError && parsed.SqlReadWriteFilegroups && parsed.IncludeLogins);
            Assert.False(parsed.SendStatus);
            Assert.Equal(3, parsed.NumberOfVirtualDevices);
            Assert.Equal(config.PolicyGuid, parsed.PolicyGuid);
            // The retry settings compare equal even though the script shows 10 where the config
            // held 600.
            Assert.Equal(config.IoRetrySettings, parsed.IoRetrySettings);
            Assert.Equal(config.MirrorBackupFiles, parsed.MirrorBackupFiles);
            Assert.Equal(config.MailTo, parsed.MailTo);
            // DiskBackup never sets StorageType; a plain file path parses back as File storage.
            Assert.Equal(StorageDevice.File, parsed.StorageType);
        }

        [Fact]
        public void BackupVariantsSelectTheirArguments()
        {
            // The three-argument constructor combined with include and exclude lists: both
            // databases are listed positionally, db3 goes to -Exclude, and no credential argument
            // is emitted.
            CliScriptGenerator generator = new CliScriptGenerator(false, true, true);
            BackupOperationConfig config = DiskBackup();
            config.BackupFilename = @"C:\b\%database%.safe";
            string script = generator.GetScript(config, new[] { "db1", "db2" }, new[] { "db3" });
            // The percent signs of the %database% macro are doubled in the script.
            Assert.StartsWith("SQLsafeCmd.exe Backup db1 db2 C:\\b\\%%database%%.safe", script);
            Assert.Contains("-Exclude db3", script);
            foreach (string credential in new[] { "-SecurityModel", "-SqlUsername", "-EncryptedSqlPassword", "-WindowsUsername", "-EncryptedWindowsPassword" })
                Assert.DoesNotContain(credential, script);

            // A TSM log backup has no file name, so the word TSM takes the file position. Its
            // storage options become -Tsm arguments, with node and management class lowercased.
            BackupOperationConfig tsm = new BackupOperationConfig { DatabaseName = "db", StorageType = StorageDevice.Tsm, BackupType = BackupType.Log, BackupLogTruncateOnly = false, RecoveryMode = RecoveryMode.NoRecovery };
            tsm.StorageConfigOptions[TSMOption.ClientNode] = "Node";
            tsm.StorageConfigOptions[TSMOption.ClientOwnerPassword] = "Pw";
            tsm.StorageConfigOptions[TSMOption.TcpServerAddress] = "127.0.0.1";
            tsm.StorageConfigOptions[TSMOption.TcpPort] = "1500";
            tsm.StorageConfigOptions[TSMOption.ManagementClass] = "MC";
            tsm.StorageConfigOptions[TSMOption.IncludeInactive] = true;
            tsm.StripedBackupFiles.Add("stripe2");
            script = new CliScriptGenerator().GetScript(tsm);
            Assert.StartsWith("SQLsafeCmd.exe Backup db TSM", script);
            Assert.Contains("-RecoveryMode NoRecovery", script);
            Assert.Contains("-TsmClientOwnerName node -EncryptedTsmClientOwnerPassword ", script);
            Assert.Contains("-TsmIncludeInactive -TsmTcpServerAddress 127.0.0.1 -TsmTcpPort 1500 -TsmManagementClass mc -BackupFile stripe2", script);
            // Storage type does not round-trip as set: Tsm comes back as Tape, with no file name.
            BackupOperationConfig parsed = (BackupOperationConfig)RoundTrip(script);
            Assert.Equal(StorageDevice.Tape, parsed.StorageType);
            Assert.Null(parsed.BackupFilename);
            Assert.Equal("node", parsed.StorageConfigOptions[TSMOption.ClientNode]);
            Assert.Equal("1500", parsed.StorageConfigOptions[TSMOption.TcpPort]);
            Assert.Equal(new[] { "stripe2" }, parsed.StripedBackupFiles);
            Assert.Equal(RecoveryMode.NoRecovery, parsed.RecoveryMode);

            BackupOperationConfig truncate = new BackupOperationConfig { DatabaseName = "db", BackupType = BackupType.Log, BackupLogTruncateOnly = true };
            // A truncate-only log backup carries no file, yet the flag still round-trips.
            Assert.True(((BackupOperationConfig)RoundTrip(new CliScriptGenerator().GetScript(truncate))).BackupLogTruncateOnly);
            // The leading x fills the executable slot that Parse discards; a Backup with only a
            // database yields a null file name.
            Assert.Null(RoundTrip("x Backup db").BackupFilename);

            // Log shipping switches the action to LogShipBackup and moves database and location
            // into named options. It also drops the backup name and overwrite settings that
            // DiskBackup enabled.
            BackupOperationConfig logShip = DiskBackup();
            logShip.IsLogShippingOperation = true;
            script = new CliScriptGenerator().GetScript(logShip);
            Assert.StartsWith("SQLsafeCmd.exe LogShipBackup -Delete 7Weeks", script);
            Assert.Contains("-BackupLocation", script);
            Assert.Contains("-DatabaseName Sales", script);
            Assert.DoesNotContain("-BackupName", script);
            Assert.DoesNotContain("-Overwrite", script);
            // A folder path with a space and a trailing backslash is quoted with that backslash
            // doubled, so the closing quote is not read as escaped; Parse restores the single
            // trailing backslash.
            logShip.BackupFilename = @"D:\Log Ship\Orders\";
            script = new CliScriptGenerator().GetScript(logShip);
            Assert.Contains(@"-BackupLocation ""D:\Log Ship\Orders\\"" -Server", script);
            Assert.Equal(logShip.BackupFilename, Parse(script).Single(a => a.Name == "-BackupLocation").Value);

            // A config left at its defaults cannot be scripted.
            Assert.Throws<InvalidOperationException>(() => new CliScriptGenerator().GetScript(new BackupOperationConfig()));
        }

        [Fact]
        public void OlderConsoleVersionsLoseTheirMissingFeatures()
        {
            // The same AES config is scripted for successively older console versions. Version 4.0
            // drops the mirror, mail, VDB and retry arguments but keeps threads, and the name
            // written for the encryption type changes again at 3.6 and 3.0.
            BackupOperationConfig config = DiskBackup();
            config.EncryptionType = EncryptionType.AES_256_SAFE;
            CliScriptGenerator generator = new CliScriptGenerator { CliVersion = new Version(4, 0) };
            string script = generator.GetScript(config, NoList, null);
            foreach (string missing in new[] { "-MirrorFile", "-MailTo", "-VDB", "-RetryWrites" })
                Assert.DoesNotContain(missing, script);
            Assert.Contains("-EncryptionType AES256", script);
            Assert.Contains("-Threads 3", script);

            generator.CliVersion = new Version(3, 6);
            Assert.Contains("-EncryptionType AESFIPS", generator.GetScript(config, NoList, null));
            generator.CliVersion = new Version(3, 0);
            script = generator.GetScript(config, NoList, null);
            Assert.Contains("-EncryptionType Rijndael", script);
            // With CliVersion left unset, -MirrorFile is emitted, so the omissions above come only
            // from the version.
            Assert.Contains("-MirrorFile", new CliScriptGenerator().GetScript(config, NoList, null));
        }

        [Fact]
        public void ExtendedServerNamesResolveTheHost()
        {
            // With the first constructor flag true, (local) is replaced by the machine name in
            // lowercase and the instance is lowercased too.
            BackupOperationConfig config = new BackupOperationConfig { DatabaseName = "db", BackupFilename = "f", BackupServer = "(local)", SqlServerInstanceName = "Named" };
            string script = new CliScriptGenerator(true, false).GetScript(config, NoList, null);
            Assert.Contains("-Server " + Environment.MachineName.ToLower() + " -InstanceName named", script);
            // A server given as host,suffix is split when no instance is set: the host goes to
            // -Server and the comma suffix moves into -InstanceName.
            config.BackupServer = "Other,1433";
            config.SqlServerInstanceName = null;
            Assert.Contains("-Server other -InstanceName ,1433", new CliScriptGenerator(true, false).GetScript(config, NoList, null));
        }

        [Fact]
        public void RestoreScriptsCarryTheirSettings()
        {
            RestoreOperationConfig restore = new RestoreOperationConfig
            {
                DatabaseName = "db", BackupFilename = "full.safe", DisconnectBeforeRestore = true, RestoreReplace = true,
                RestoreStopAt = new DateTime(2024, 5, 6, 7, 8, 0), RestoreStopAtMark = "m1",
                RestoreStopMarkAfterDate = new DateTime(2024, 5, 1), KeepReplication = true, RecoveryMode = RecoveryMode.Standby,
                UndoFilename = "undo.dat", BackupSetIndex = 2, EncryptionPrivateKey = "k", IoRetrySettings = IoErrorRetrySettings.Disabled,
            };
            // Each DatabaseFile with a move target becomes -Move followed by its logical name and
            // new physical path.
            restore.DatabaseFiles.Add(new DatabaseFile { LogicalFilename = "data", MovePhysicalFilename = "/new/data.mdf" });
            string script = new CliScriptGenerator().GetScript(restore);
            // Disconnect and replace flags come right after the positional database and file,
            // ahead of -StopAt.
            Assert.StartsWith("SQLsafeCmd.exe Restore db full.safe -DisconnectUsers -Replace -StopAt", script);
            // Disabled retries are written as three zeros rather than left out.
            Assert.Contains("-RetryReads 0 0 0 -BackupSet 2 -Move data /new/data.mdf", script);
            Assert.Contains("-RecoveryMode Standby", script);
            Assert.Contains("-UndoFile undo.dat", script);
            RestoreOperationConfig parsed = (RestoreOperationConfig)RoundTrip(script);
            Assert.True(parsed.DisconnectBeforeRestore && parsed.RestoreReplace && parsed.KeepReplication);
            Assert.Equal(restore.RestoreStopAt, parsed.RestoreStopAt);
            Assert.Equal(restore.RestoreStopMarkAfterDate, parsed.RestoreStopMarkAfterDate);
            Assert.Equal("m1", parsed.RestoreStopAtMark);
            Assert.Equal(RecoveryMode.Standby, parsed.RecoveryMode);
            Assert.Equal("undo.dat", parsed.UndoFilename);
            Assert.Equal(2, parsed.BackupSetIndex);
            Assert.Equal("k", parsed.EncryptionPrivateKey);
            Assert.Equal(IoErrorRetrySettings.Disabled, parsed.IoRetrySettings);

            // With the second constructor flag true, no restore password is written, and the
            // script ends with an encryption type argument.
            string stored = new CliScriptGenerator(false, true).GetScript(restore);
            Assert.DoesNotContain("-EncryptedRestorePassword", stored);
            Assert.EndsWith("-EncryptionType AES128", stored.Trim());

            Assert.StartsWith("SQLsafeCmd.exe Verify db full.safe", new CliScriptGenerator().GetScript(new VerifyOperationConfig { DatabaseName = "db", BackupFilename = "full.safe" }));
            // Verify parses to its own config type.
            Assert.IsType<VerifyOperationConfig>(RoundTrip("x Verify db f.safe"));
            OperationConfig unknown;
            // An unknown action is rejected with a false result and a null config, not an
            // exception.
            Assert.False(OperationConfigHelper.TryCreateConfig(new CommandLineArgument("Explode"), new CommandLineArgumentCollection(), out unknown));
            Assert.Null(unknown);
        }

        [Fact]
        public void LogShippingAndRestorePolicyRestoresKeepWhatTheirActionsAccept()
        {
            RestoreOperationConfig restore = new RestoreOperationConfig { DatabaseName = "db", BackupFilename = "/ls", IsLogShippingOperation = true, RestoreReplace = true, LoadDelay = 5, DisconnectBeforeRestore = true };
            // Log-ship restore writes only disconnect, delay, location and database.
            // RestoreReplace is set but left out, and the database moves into -DatabaseName after
            // the location.
            string script = new CliScriptGenerator().GetScript(restore);
            Assert.Equal("SQLsafeCmd.exe LogShipRestore -DisconnectUsers -LoadDelay 5 -BackupLocation /ls -DatabaseName db", script.Trim());
            Assert.IsType<RestoreOperationConfig>(RoundTrip(script));
            restore.IsLogShippingOperation = false;
            // The restore-policy variant uses the RestoreLast action, which does keep -Replace.
            restore.IsRestorePolicyOperation = true;
            script = new CliScriptGenerator().GetScript(restore);
            Assert.StartsWith("SQLsafeCmd.exe RestoreLast -DisconnectUsers -LoadDelay 5 -Replace -BackupLocation /ls", script);
            RestoreOperationConfig parsed = (RestoreOperationConfig)RoundTrip(script);
            Assert.True(parsed.RestoreReplace && parsed.DisconnectBeforeRestore);
            Assert.Equal(5, parsed.LoadDelay);
            // LogShipBackup parses without any positional database.
            Assert.IsType<BackupOperationConfig>(RoundTrip("x LogShipBackup -DatabaseName db"));
        }

        [Fact]
        public void InstantRestoreCarriesItsMediaSets()
        {
            InstantRestoreOperationConfig config = new InstantRestoreOperationConfig { DatabaseName = "db", BackupFilename = "full.safe", NoChecksum = true };
            // A differential media set with a second stripe, a backup set index and its own key;
            // the log set added next has only a file.
            MediaSetInfo diff = new MediaSetInfo(BackupType.Differential, "diff.safe") { BackupSetIndex = 3, EncryptionPrivateKey = "dk" };
            diff.StripedBackupFiles.Add("diff2.safe");
            config.AdditionalMediaSets.Add(diff);
            config.AdditionalMediaSets.Add(new MediaSetInfo(BackupType.Log, "log.safe"));
            string script = new CliScriptGenerator().GetScript(config);
            Assert.StartsWith("SQLsafeCmd.exe InstantRestore db full.safe", script);
            // Each additional set is written as its type option followed by its stripes, set index
            // and encrypted key, and -NoChecksum follows all sets.
            Assert.Contains("-Diff diff.safe -BackupFile diff2.safe -BackupSet 3 -EncryptedRestorePassword", script);
            Assert.Contains("-Log log.safe -NoChecksum", script);
            Assert.EndsWith("-EncryptionType AES128", new CliScriptGenerator(false, true).GetScript(config).Trim());

            // The log set is removed before round-tripping, leaving a single differential set to
            // compare.
            config.AdditionalMediaSets.RemoveAt(1);
            InstantRestoreOperationConfig parsed = (InstantRestoreOperationConfig)RoundTrip(new CliScriptGenerator().GetScript(config));
            Assert.Equal("diff.safe", parsed.AdditionalMediaSets.Single().BackupFilename);
            Assert.Equal(new[] { "diff2.safe" }, parsed.AdditionalMediaSets[0].StripedBackupFiles);
            Assert.True(parsed.NoChecksum);
            // -Instant on a Restore action also yields an instant-restore config.
            Assert.IsType<InstantRestoreOperationConfig>(RoundTrip("x Restore db f.safe -Instant"));
        }

        [Fact]
        public void ExecutablePathIsFoundAndReplaced()
        {
            string command = "\"C:\\Program Files\\X\\SQLsafeCmd.exe\" Backup db f";
            // The scraped path keeps its surrounding quotes; a command whose executable has a
            // different name yields null.
            Assert.Equal("\"C:\\Program Files\\X\\SQLsafeCmd.exe\"", CliScriptGenerator.ScrapeExecutablePath(command));
            Assert.Null(CliScriptGenerator.ScrapeExecutablePath("other.exe Backup"));
            // Replacing swaps the whole quoted path for the new one as given, leaving the rest of
            // the command intact.
            Assert.Equal("/opt/SQLsafeCmd.exe Backup db f", CliScriptGenerator.UpdateExecutablePath(command, "/opt/SQLsafeCmd.exe"));
            // A path passed to the constructor is quoted in the script because it contains a
            // space.
            Assert.StartsWith("\"C:\\Program Files\\SQLsafeCmd.exe\" Backup", new CliScriptGenerator("C:\\Program Files\\SQLsafeCmd.exe").GetScript(new BackupOperationConfig { DatabaseName = "d", BackupFilename = "f" }));
        }
    }
}
