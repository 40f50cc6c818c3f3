/*
 * Tests how operation statuses are built from an engine config, and what StatusWriter does with
 * them. OperationStatusFactoryTests builds an engine config with fixed times and sizes around a
 * disk backup. StatusWriterTests reuses Engine and DiskBackup to write those statuses into the
 * SQLsafeRepository database on the server that SqlServerFixture starts. Every test in the
 * SqlServer collection shares that one server process, so rows written by one test remain for the
 * later ones. The last test also starts ManagementService.exe and points the BackupServerTcpPort
 * registry value at it. It then reads what that process printed to see which full-backup requests
 * reached it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Status;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Microsoft.Win32;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    public class OperationStatusFactoryTests
    {
        /// <summary>
        /// Wraps the config with a ServiceConfig whose ProgressStatusInterval is 30, which the
        /// Progress2 check expects. NumberOfVirtualDevices 3 comes back as ThreadCount, and the
        /// padded CliScript checks that the Start status trims it. BackupSetGuid is new on every
        /// call.
        /// </summary>
        internal static EngineOperationConfig Engine(OperationConfig config)
        {
            return new EngineOperationConfig(config, new ServiceConfig { ProgressStatusInterval = 30 })
            {
                StartTime = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), EndTime = new DateTime(2030, 1, 2, 4, 0, 0, DateTimeKind.Utc),
                BackupSetGuid = Guid.NewGuid(), DatabaseSizeKB = 2048, BackupSizeKB = 1024, NumberOfVirtualDevices = 3,
                BackupServerCanonical = "HOST", SqlServerInstanceNameCanonical = "INST", CliScript = " SQLsafeCmd.exe Backup Sales f.safe ",
                CompressionLevel = CompressionLevel.LEVEL2, EncryptionType = EncryptionType.AES_256_SAFE, OperationUsername = "DOM\\svc",
            };
        }

        /// <summary>
        /// Each list holds exactly one entry, so the Assert.Single checks on database files and
        /// deleted archives depend on these counts.
        /// </summary>
        internal static BackupOperationConfig DiskBackup()
        {
            BackupOperationConfig config = new BackupOperationConfig { DatabaseName = "Sales", BackupFilename = "/b/sales.safe", BackupSetName = "nightly", PolicyGuid = Guid.NewGuid() };
            config.StripedBackupFiles.Add("/b/sales2.safe");
            config.MirrorBackupFiles.Add("/m/sales.safe");
            // The trailing spaces are kept on purpose: the repository test expects the physical
            // name to be stored without them.
            config.DatabaseFiles.Add(new DatabaseFile { LogicalFilename = "data", LogicalFilegroup = "PRIMARY", PhysicalFilename = "/d/sales.mdf  " });
            config.DeletedArchives.Add("/b/old.safe", new DateTime(2030, 1, 1));
            return config;
        }

        [Fact]
        public void StatusesAreBuiltFromTheEngineConfig()
        {
            EngineOperationConfig engine = Engine(DiskBackup());
            // A Queue status carries no backup file yet, and QueuedTime is read from the clock
            // when the status is created, not taken from StartTime, hence the one-minute window.
            QueueOperationStatus queue = (QueueOperationStatus)OperationStatusFactory.Create(OperationStatusType.Queue, engine);
            Assert.Null(queue.BackupFilename);
            Assert.True(queue.QueuedTime > DateTime.UtcNow.AddMinutes(-1));
            StartOperationStatus start = (StartOperationStatus)OperationStatusFactory.Create(OperationStatusType.Start, engine);
            Assert.Equal("/b/sales.safe", start.BackupFilename);
            Assert.Equal(new[] { "/b/sales2.safe" }, start.StripedBackupFiles);
            Assert.Equal(new[] { "/m/sales.safe" }, start.MirroredBackupFiles);
            // Script is CliScript with its leading and trailing spaces removed.
            Assert.Equal("SQLsafeCmd.exe Backup Sales f.safe", start.Script);
            Assert.Equal(3, start.ThreadCount);
            Assert.Equal("nightly", start.BackupSetName);
            Assert.Equal(engine.StartTime, start.StartTime);
            Assert.Equal(engine.OperationGuid, start.OperationGuid);
            Assert.Equal(112, start.BackupVersion);
            Assert.False(start.IsSystemDatabase());

            UpdateOperationStatus update = (UpdateOperationStatus)OperationStatusFactory.Create(OperationStatusType.Update, engine);
            Assert.Equal(2048, update.DatabaseSize);
            Assert.Single(update.DatabaseFiles);
            // Progress2 gives a ProgressOperationStatus with its own code and the service
            // interval, while plain Progress below comes back with the Info code.
            ProgressOperationStatus progress = (ProgressOperationStatus)OperationStatusFactory.Create(OperationStatusType.Progress2, engine);
            Assert.Equal(OperationStatusCode.Progress2, progress.StatusCode);
            Assert.Equal(30, progress.Interval);
            Assert.Equal(OperationStatusCode.Info, OperationStatusFactory.Create(OperationStatusType.Progress, engine).StatusCode);
            EndOperationStatus end = (EndOperationStatus)OperationStatusFactory.Create(OperationStatusType.End, engine);
            Assert.Equal(engine.EndTime, end.EndTime);
            // A fresh End status has an empty ResultText, not null.
            Assert.Equal("", end.ResultText);
            Assert.Single(((DeleteBackupArchivesStatus)OperationStatusFactory.Create(OperationStatusType.DeleteBackupArchives, engine)).DeletedArchives);
            Assert.Equal(engine.BackupSetGuid, ((BackupHistoryStatus)OperationStatusFactory.Create(OperationStatusType.BackupHistory, engine)).BackupSetGuid);
            // ServerName is the local machine name, not the config's BackupServerCanonical of
            // HOST.
            Assert.Equal(Environment.MachineName, ((InstanceDatabaseListStatus)OperationStatusFactory.Create(OperationStatusType.InstanceDatabaseList, engine)).ServerName);
            Assert.Equal(engine.OperationGuid, OperationStatusFactory.Create(OperationStatusType.SimpleProgress, engine).OperationGuid);
            Assert.Contains("shutdown", ((CancelIncompleteStatus)OperationStatusFactory.Create(OperationStatusType.CancelIncomplete, engine)).Message);

            // A null engine config and an undefined enum value both raise SQLsafeException rather
            // than returning null.
            Assert.Throws<SQLsafeException>(() => OperationStatusFactory.Create(OperationStatusType.Start, null));
            Assert.Throws<SQLsafeException>(() => OperationStatusFactory.Create((OperationStatusType)99, engine));
        }

        [Fact]
        public void TapeAndInstantRestoreStatuses()
        {
            BackupOperationConfig tsm = new BackupOperationConfig { DatabaseName = "Sales", StorageType = StorageDevice.Tape, BackupType = BackupType.File };
            // For tape storage the backup filename joins HighLevel and LowLevel with a backslash:
            // "\HOST\Sales" and "full.safe" give "\HOST\Sales\full.safe".
            tsm.StorageConfigOptions[TSMOption.HighLevel] = "\\HOST\\Sales";
            tsm.StorageConfigOptions[TSMOption.LowLevel] = "full.safe";
            tsm.DatabaseFiles.Add(new DatabaseFile { LogicalFilename = "data" });
            StartOperationStatus start = (StartOperationStatus)OperationStatusFactory.Create(OperationStatusType.Start, Engine(tsm));
            Assert.Equal("\\HOST\\Sales\\full.safe", start.BackupFilename);
            // The config lists one database file, but this Start status carries none.
            Assert.Empty(start.DatabaseFiles);

            InstantRestoreOperationConfig restore = new InstantRestoreOperationConfig { DatabaseName = "Sales", BackupFilename = "full.safe" };
            MediaSetInfo diff = new MediaSetInfo(BackupType.Differential, "diff.safe");
            diff.StripedBackupFiles.Add("diff2.safe");
            restore.AdditionalMediaSets.Add(diff);
            start = (StartOperationStatus)OperationStatusFactory.Create(OperationStatusType.Start, Engine(restore));
            // For an instant restore, StripedBackupFiles lists each additional media set's main
            // file followed by its striped files, here diff.safe then diff2.safe.
            Assert.Equal(new[] { "diff.safe", "diff2.safe" }, start.StripedBackupFiles);
            // An unset backup set name comes through as an empty string.
            Assert.Equal(string.Empty, start.BackupSetName);
            // Deleted-archive statuses are refused for a restore config.
            Assert.Throws<SQLsafeException>(() => OperationStatusFactory.Create(OperationStatusType.DeleteBackupArchives, Engine(restore)));
        }
    }

    [Collection("SqlServer")]
    public class StatusWriterTests
    {
        /// <summary>
        /// A status subclass that StatusWriter has no case for, used to check that Write rejects it
        /// with ArgumentException.
        /// </summary>
        private sealed class UnknownStatus : OperationStatus
        {
        }

        private readonly SqlServerFixture server;

        public StatusWriterTests(SqlServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Only the value is passed as a parameter. Table and column are concatenated into the SQL,
        /// so callers pass fixed identifiers. Every matching row is loaded into a DataTable before
        /// the reader is disposed.
        /// </summary>
        private static DataTable Select(SqlConnection connection, string table, string column, object value)
        {
            using (SqlCommand command = new SqlCommand("SELECT * FROM " + table + " WHERE " + column + " = @v", connection))
            {
                command.Parameters.AddWithValue("@v", value);
                DataTable result = new DataTable();
                using (SqlDataReader reader = command.ExecuteReader())
                    result.Load(reader);
                return result;
            }
        }

        [Fact]
        public void AnOperationsStatusesReachTheRepository()
        {
            EngineOperationConfig engine = OperationStatusFactoryTests.Engine(OperationStatusFactoryTests.DiskBackup());
            using (StatusWriter writer = new StatusWriter(SqlServerHelper.OpenConnection(server.Connection("SQLsafeRepository"))))
            {
                // Start is written twice. After the later Update and Progress, the actions row
                // still reads back as started and holds the Start fields.
                foreach (OperationStatusType type in new[] { OperationStatusType.Queue, OperationStatusType.Start, OperationStatusType.Start, OperationStatusType.Update, OperationStatusType.Progress })
                    writer.Write(OperationStatusFactory.Create(type, engine), null);
                DataRow action = Select(writer.Connection, "actions", "action_guid", engine.OperationGuid).Rows[0];
                Assert.Equal("started", action["state"]);
                // Each striped file is stored as an f element in extended_params; the one striped
                // file here gets i 1 and m 0.
                Assert.Contains("<f n=\"/b/sales2.safe\" i=\"1\" m=\"0\"", (string)action["extended_params"]);
                // Here p shows the physical filename with its trailing spaces removed.
                Assert.Contains("<d g=\"PRIMARY\" l=\"data\" p=\"/d/sales.mdf\"", (string)action["database_files"]);
                Assert.Equal("SQLsafeCmd.exe Backup Sales f.safe", action["script"]);

                EndOperationStatus end = (EndOperationStatus)OperationStatusFactory.Create(OperationStatusType.End, engine);
                // The test sets the code and text itself. Writing End moves the same actions row
                // to ended and copies both into it.
                end.StatusCode = OperationStatusCode.Success;
                end.ResultText = "done";
                writer.Write(end, null);
                action = Select(writer.Connection, "actions", "action_guid", engine.OperationGuid).Rows[0];
                Assert.Equal("ended", action["state"]);
                Assert.Equal((int)OperationStatusCode.Success, action["action_status"]);
                Assert.Equal("done", action["result_text"]);

                // Each DeletedArchives entry becomes a deleted_archives row, found by its path.
                writer.Write(OperationStatusFactory.Create(OperationStatusType.DeleteBackupArchives, engine), null);
                Assert.Equal(1, Select(writer.Connection, "deleted_archives", "archive", "/b/old.safe").Rows.Count);

                BackupHistoryStatus history = (BackupHistoryStatus)OperationStatusFactory.Create(OperationStatusType.BackupHistory, engine);
                // While BackupStartDate is default, writing the history adds no row. Once dates,
                // type and FirstLsn are set, the row appears. The 23-digit LSN, far above the long
                // range, reads back exactly as a decimal.
                history.BackupStartDate = default(DateTime);
                writer.Write(history, null);
                Assert.Equal(0, Select(writer.Connection, "backupset_history", "backup_set_guid", engine.BackupSetGuid).Rows.Count);
                history.BackupStartDate = new DateTime(2030, 1, 2);
                history.BackupFinishDate = new DateTime(2030, 1, 2, 1, 0, 0);
                history.FirstLsn = 12345678901234567890123m;
                history.Type = "D";
                writer.Write(history, null);
                Assert.Equal(12345678901234567890123m, Select(writer.Connection, "backupset_history", "backup_set_guid", engine.BackupSetGuid).Rows[0]["first_lsn"]);

                InstanceDatabaseListStatus list = (InstanceDatabaseListStatus)OperationStatusFactory.Create(OperationStatusType.InstanceDatabaseList, engine);
                // The list is first written with no databases, then with one instance holding two.
                // Rows come back in list order, and the instance name MSSQLSERVER is stored as an
                // empty string.
                writer.Write(list, null);
                list.InstanceDatabaseLists = new Dictionary<string, List<string>> { { "MSSQLSERVER", new List<string> { "master", "Sales" } } };
                writer.Write(list, null);
                DataTable databases = Select(writer.Connection, "instance_databases", "server_name", Environment.MachineName);
                Assert.Equal(new[] { "master", "Sales" }, databases.Rows.Cast<DataRow>().Select(r => (string)r["database_name"]).ToArray());
                Assert.Equal("", databases.Rows[0]["instance_name"]);

                EngineOperationConfig other = OperationStatusFactoryTests.Engine(OperationStatusFactoryTests.DiskBackup());
                // This second operation names the local machine as its backup server. After Start
                // and then CancelIncomplete, its action_status reads 4.
                other.BackupServerCanonical = Environment.MachineName;
                writer.Write(OperationStatusFactory.Create(OperationStatusType.Start, other), null);
                writer.Write(OperationStatusFactory.Create(OperationStatusType.CancelIncomplete, other), null);
                action = Select(writer.Connection, "actions", "action_guid", other.OperationGuid).Rows[0];
                Assert.Equal(4, action["action_status"]);

                Guid policy = Guid.NewGuid();
                // The task names a stored procedure and holds its parameters. Writing it adds one
                // policy_alerts row for the new policy guid.
                RepositoryTaskStatus task = new RepositoryTaskStatus("mc_SetPolicyAlertStatuses");
                task.Parameters["@policy_guid"] = policy;
                task.Parameters["@status"] = "3";
                task.Parameters["@notify_limit"] = "NULL";
                writer.Write(task, null);
                Assert.Equal(1, Select(writer.Connection, "policy_alerts", "policy_guid", policy).Rows.Count);

                Assert.Throws<ArgumentException>(() => writer.Write(new UnknownStatus(), null));
            }
        }

        [Fact]
        public void FullBackupRequestsReachTheBackupAgent()
        {
            // The agent process listens on a free port. The repository connection is opened
            // separately because the static Write takes it as an argument.
            using (StandIn agent = new StandIn("ManagementService.exe", "0"))
            using (SqlConnection connection = SqlServerHelper.OpenConnection(server.Connection("SQLsafeRepository")))
            {
                Guid enabled = Guid.NewGuid(), disabled = Guid.NewGuid();
                // Two policies differ only in their enabled flag: 501 is enabled, 502 disabled.
                // Each gets a saved Full backup operation.
                foreach (object[] policy in new[] { new object[] { 501, enabled, "Nightly", true }, new object[] { 502, disabled, "Off", false } })
                {
                    using (SqlCommand insert = new SqlCommand("INSERT INTO policies (policy_id, policy_guid, name, enabled) VALUES (@id, @guid, @name, @enabled)", connection))
                    {
                        insert.Parameters.AddWithValue("@id", policy[0]);
                        insert.Parameters.AddWithValue("@guid", policy[1]);
                        insert.Parameters.AddWithValue("@name", policy[2]);
                        insert.Parameters.AddWithValue("@enabled", policy[3]);
                        insert.ExecuteNonQuery();
                    }
                    new BackupPolicyOperation(BackupType.Full).Save(connection, null, (int)policy[0]);
                }

                ManagementServiceHelper.RegisterClientRemotingChannel();
                // The port value is set under LocalMachine and deleted in finally, so the agent's
                // port does not stay behind for later runs.
                using (RegistryKey ports = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Melretro\SQLsafe\Ports"))
                {
                    try
                    {
                        ports.SetValue("BackupServerTcpPort", agent.Port);
                        Func<Guid, RequestBackupPolicyFullBackupStatus> request = policy => new RequestBackupPolicyFullBackupStatus(
                            new BackupOperationConfig { PolicyGuid = policy, DatabaseName = "Sales", BackupServer = "127.0.0.1", SqlServerInstanceName = "INST", SecurityModel = SecurityModel.User, SqlServerUsername = "sa" });
                        // Requests go for the enabled policy, the disabled one and a guid with no
                        // policy row; each Write returns without throwing.
                        StatusWriter.Write(request(enabled), connection, null, 30);
                        StatusWriter.Write(request(disabled), connection, null, 30);
                        StatusWriter.Write(request(Guid.NewGuid()), connection, null, 30);

                        // Binding to port 0 picks a free loopback port. Stopping the listener at
                        // once leaves nothing listening there, so the final request for the
                        // enabled policy targets a closed port and must not throw either.
                        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                        free.Start();
                        ports.SetValue("BackupServerTcpPort", ((IPEndPoint)free.LocalEndpoint).Port);
                        free.Stop();
                        StatusWriter.Write(request(enabled), connection, null, 30);
                    }
                    finally
                    {
                        ports.DeleteValue("BackupServerTcpPort");
                    }
                }
                // Output waits 100 ms, then joins what the agent printed; only the
                // SubmitOperationBatch lines are kept.
                string[] submitted = agent.Output().Split('\n').Where(l => l.StartsWith("SubmitOperationBatch")).ToArray();
                // Exactly one submission is expected: the first request for the enabled policy.
                // The disabled, unknown and unreachable cases add none.
                Assert.Equal(new[] { "SubmitOperationBatch Backup Full database Sales on 127.0.0.1\\INST to C:\\Backup/%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe" }, submitted);
            }
        }
    }
}
