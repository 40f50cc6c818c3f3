/*
 * Tests the backup-policy model. PolicyInstanceTests covers how database membership depends on the
 * backup mode. PolicyScheduleTests builds one weekly schedule and checks its texts, outage
 * periods, time-zone shift and the SQL Agent codes it writes into a job schedule.
 * PolicyRepositoryTests uses the SqlServer fixture to save and load a backup operation, turn
 * operations into BackupOperationConfig objects and command lines, and create, compare, update,
 * load, clone and delete policy jobs in msdb. Weekly and Operation are shared builders, so several
 * tests depend on the same settings.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Xunit;
using DayOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek;

namespace Melretro.SQLsafe.Shared.Tests
{
    public class PolicyInstanceTests
    {
        [Fact]
        public void MembershipFollowsTheBackupMode()
        {
            PolicyInstanceInfo instance = new PolicyInstanceInfo(@"HOST\INST", DatabaseBackupMode.User);
            Assert.Equal(@"HOST\INST", instance.SqlServerName);
            // In User mode only Sales is listed as included, so master and msdb are filtered out;
            // nothing is excluded, which gives an empty string.
            instance.UpdateDatabases(new[] { "Sales", "master", "msdb" }, PolicyMembershipType.Included);
            Assert.Equal(new[] { "Sales" }, instance.GetDatabaseNames(PolicyMembershipType.Included));
            Assert.Equal("", instance.GetDatabaseNamesString(PolicyMembershipType.Excluded));

            // The mode filters on read: System shows only master and msdb, All shows all three,
            // and Specific shows none until databases are marked individually.
            instance.BackupMode = DatabaseBackupMode.System;
            Assert.Equal(new[] { "master", "msdb" }, instance.GetDatabaseNames(PolicyMembershipType.Included));
            instance.BackupMode = DatabaseBackupMode.All;
            Assert.Equal(3, instance.GetDatabaseNames(PolicyMembershipType.Included).Count);
            instance.BackupMode = DatabaseBackupMode.Specific;
            Assert.Empty(instance.GetDatabaseNames(PolicyMembershipType.Included));

            // UpdateDatabase with the unknown ID 7 and a name adds HR, while the ID-only overload
            // marks the existing Sales entry. The list then reads HR, master, msdb, Sales.
            instance.AddDatabase(new PolicyDatabaseInfo("Sales") { ID = 5 });
            instance.UpdateDatabase(7, "HR", PolicyMembershipType.Included);
            instance.UpdateDatabase(5, PolicyMembershipType.Included);
            Assert.Equal(new[] { "HR", "Sales" }, instance.GetDatabaseNames(PolicyMembershipType.Included));
            Assert.Equal(new[] { "HR", "master", "msdb", "Sales" }, instance.Databases.Select(d => d.Name).ToArray());

            // Clone keeps each database's ID as well as its membership.
            PolicyInstanceInfo clone = instance.Clone();
            Assert.Equal(5, clone.Databases.Single(d => d.Name == "Sales").ID);
            Assert.Equal(instance.GetDatabaseNames(PolicyMembershipType.Included), clone.GetDatabaseNames(PolicyMembershipType.Included));
            // SyncWith copies the mode and all four databases from the other instance but keeps
            // its own server name.
            PolicyInstanceInfo other = new PolicyInstanceInfo("OTHER", null, DatabaseBackupMode.All);
            other.SyncWith(instance);
            Assert.Equal(DatabaseBackupMode.Specific, other.BackupMode);
            Assert.Equal(4, other.Databases.Count);
            Assert.Equal("OTHER", other.SqlServerName);
            // An empty server name is rejected in the constructor.
            Assert.Throws<ApplicationException>(() => new PolicyInstanceInfo("", DatabaseBackupMode.All));
        }
    }

    public class PolicyScheduleTests
    {
        /// <summary>
        /// Runs every 2 weeks on Monday and Wednesday, every 15 minutes from 08:00 to 17:00,
        /// between fixed start and end dates. The text, outage and agent-code tests all depend on
        /// these exact values.
        /// </summary>
        internal static PolicyOperationSchedule Weekly()
        {
            PolicyOperationSchedule schedule = new PolicyOperationSchedule();
            schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Weekly;
            schedule.Occurrence.DaysOfWeek = DayOfWeek.Monday | DayOfWeek.Wednesday;
            schedule.Occurrence.Every = 2;
            schedule.Frequency.OncePerDay = false;
            schedule.Frequency.TimesPerDay = 15;
            schedule.Frequency.TimesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Minutes;
            schedule.Frequency.StartTime = DateTime.Today.AddHours(8);
            schedule.Frequency.EndTime = DateTime.Today.AddHours(17);
            schedule.ActiveStartDate = new DateTime(2030, 1, 2);
            schedule.HasEndDate = true;
            schedule.ActiveEndDate = new DateTime(2030, 12, 31);
            return schedule;
        }

        [Fact]
        public void TextsAndTimesOfASchedule()
        {
            PolicyOperationSchedule schedule = Weekly();
            // The expected texts use the current culture's short time format, the same one the
            // schedule text uses.
            string start = DateTime.Today.AddHours(8).ToShortTimeString(), end = DateTime.Today.AddHours(17).ToShortTimeString();
            Assert.Equal(string.Format("every 2 weeks on Monday, Wednesday, every 15 minutes between {0} and {1}.  Schedule will be used between {2:d} and {3:d}.",
                start, end, new DateTime(2030, 1, 2), new DateTime(2030, 12, 31)), schedule.ToString());
            Assert.Equal(string.Format("Every 15 mins, {0} to {1}", start, end), schedule.ToShortString());
            Assert.Equal(TimeSpan.FromMinutes(15), schedule.GetFrequencyTimeSpan());

            // A monthly relative schedule run once per day changes the text to the ordinal form
            // and the frequency span to one day.
            schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Monthly;
            schedule.Occurrence.UseSameDayPerMonth = false;
            schedule.Occurrence.Every = 1;
            schedule.Occurrence.MonthlyOccurrenceOrdinal = SqlJobScheduleMonthlyOccurrenceOrdinal.Third;
            schedule.Occurrence.MonthlyOccurrenceOrdinalType = SqlJobScheduleMonthlyOccurrenceOrdinalType.Tuesday;
            schedule.Frequency.OncePerDay = true;
            Assert.StartsWith("every month on the 3rd Tuesday of that month, at " + start, schedule.ToString());
            Assert.Equal(TimeSpan.FromDays(1), schedule.GetFrequencyTimeSpan());
            // OnDemand overrides every other setting in both texts.
            schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.OnDemand;
            Assert.Equal("Not Scheduled", schedule.ToString());
            Assert.Equal("On demand", schedule.ToShortString());
        }

        [Fact]
        public void OutagePeriodsAndNonLocalSchedules()
        {
            PolicyOperationSchedule schedule = Weekly();
            // A time outside the daily 08:00 to 17:00 window, or a day outside the active dates,
            // counts as an outage. So noon is inside and 18:00 is not, while the last active day
            // is still inside.
            Assert.False(schedule.InOutagePeriod(new DateTime(2030, 3, 4, 12, 0, 0)));
            Assert.True(schedule.InOutagePeriod(new DateTime(2030, 3, 4, 18, 0, 0)));
            Assert.True(schedule.InOutagePeriod(new DateTime(2029, 3, 4, 12, 0, 0)));
            Assert.True(schedule.InOutagePeriod(new DateTime(2031, 3, 4, 12, 0, 0)));
            Assert.False(schedule.InOutagePeriod(new DateTime(2030, 12, 31, 12, 0, 0)));
            // hoursToNoon is chosen so that the UTC time plus the offset is noon, which is inside
            // the window. Adding 8 more hours gives 20:00, which is past 17:00 and therefore an
            // outage.
            DateTime local = new DateTime(2030, 3, 4, 12, 0, 0, DateTimeKind.Local);
            int hoursToNoon = 12 - local.ToUniversalTime().Hour;
            Assert.False(schedule.InOutagePeriod(local, hoursToNoon));
            Assert.True(schedule.InOutagePeriod(local, hoursToNoon + 8));
            // GetNonLocalSchedule(3) moves the start date to UTC plus three hours and leaves the
            // daily frequency unchanged.
            PolicySchedule shifted = schedule.GetNonLocalSchedule(3);
            Assert.Equal(schedule.ActiveStartDate.ToUniversalTime().AddHours(3), shifted.ActiveStartDate);
            Assert.Equal(schedule.Frequency, shifted.Frequency);
        }

        [Fact]
        public void AgentScheduleCodes()
        {
            PolicyJobInfo job = new PolicyJobInfo(new SqlServerConnectionInfo("h", "db", SecurityModel.User, "u", "p"), new SqlServerJobInfo("h", BackupType.Full));
            PolicyOperationSchedule schedule = Weekly();
            // UpdateJobScheduleInfo writes SQL Agent codes. Type 8 is weekly, interval 2|8 = 10 is
            // Monday plus Wednesday, recurrence 2 is every second week, and subday type 4 is
            // minutes with interval 15. Dates become yyyymmdd integers and times hhmmss, so 08:00
            // becomes 80000.
            schedule.UpdateJobScheduleInfo(job.Schedule);
            Assert.Equal(8, job.Schedule.Frequencytype);
            Assert.Equal(2 | 8, job.Schedule.FrequencyInterval);
            Assert.Equal(2, job.Schedule.FrequencyRecurrenceFactor);
            Assert.Equal(4, job.Schedule.FrequencySubdayType);
            Assert.Equal(15, job.Schedule.FrequencySubdayInterval);
            Assert.Equal(20300102, job.Schedule.ActiveStartDate);
            Assert.Equal(20301231, job.Schedule.ActiveEndDate);
            Assert.Equal(80000, job.Schedule.ActiveStartTime);
            Assert.Equal(170000, job.Schedule.ActiveEndTime);

            // Monthly relative gives type 32: interval 7 is Saturday, relative interval 16 is the
            // last such day, and subday type 1 means once at the start time.
            schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Monthly;
            schedule.Occurrence.UseSameDayPerMonth = false;
            schedule.Occurrence.MonthlyOccurrenceOrdinal = SqlJobScheduleMonthlyOccurrenceOrdinal.Last;
            schedule.Occurrence.MonthlyOccurrenceOrdinalType = SqlJobScheduleMonthlyOccurrenceOrdinalType.Saturday;
            schedule.Frequency.OncePerDay = true;
            schedule.UpdateJobScheduleInfo(job.Schedule);
            Assert.Equal(32, job.Schedule.Frequencytype);
            Assert.Equal(7, job.Schedule.FrequencyInterval);
            Assert.Equal(16, job.Schedule.FrequencyRelativeInterval);
            Assert.Equal(1, job.Schedule.FrequencySubdayType);
        }
    }

    /// <summary>
    /// The fixture supplies the repository and msdb connections and the output log checked at the
    /// end of the tests.
    /// </summary>
    [Collection("SqlServer")]
    public class PolicyRepositoryTests
    {
        private readonly SqlServerFixture server;

        public PolicyRepositoryTests(SqlServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Sets every option that the save, clone and config tests compare. This includes a blank
        /// path between two mirror paths and retention of 3 days for archives and 2 weeks for
        /// mirrors.
        /// </summary>
        static BackupPolicyOperation Operation()
        {
            BackupPolicyOperation operation = new BackupPolicyOperation(BackupType.Full)
            {
                CompressionLevel = CompressionLevel.LEVEL2, EncryptionType = EncryptionType.AES_256_SAFE, EncryptionPassword = "key",
                ThreadCount = 2, UseChecksums = true, CopyOnly = true, IncludeLogins = true, UseObjectLevelRecovery = true,
                CredentialType = PolicyOperationCredentialType.WindowsAccount, WindowsCredential = new NetworkCredential("svc", "pw", "DOM"),
                IoRetrySettings = new IoErrorRetrySettings(5, 20, 120),
            };
            operation.Location.ArchiveLocation = "/backups/%database%_%backuptype%.safe";
            operation.Location.EnableMirroring = true;
            operation.Location.Paths.Clear();
            // The blank entry is stored, loaded and cloned as given, but is skipped when mirror
            // files are built into a config.
            operation.Location.Paths.AddRange(new[] { "/mirror1/%database%.safe", " ", "/mirror2/%database%.safe" });
            operation.Location.FailOnMirrorError = true;
            operation.Location.RemoveOldFiles = true;
            operation.Location.DeleteOldFilesScalar = 3;
            operation.Location.DeleteOldFilesTimeframe = DeleteArchiveTimeframe.Days;
            operation.Location.RemoveOldMirrors = true;
            operation.Location.DeleteOldMirrorsScalar = 2;
            operation.Location.DeleteOldMirrorsTimeframe = DeleteArchiveTimeframe.Weeks;
            operation.Schedule.ActiveStartDate = new DateTime(2030, 1, 2);
            operation.Schedule.Occurrence.DaysOfWeek = DayOfWeek.Friday;
            return operation;
        }

        [Fact]
        public void OperationsAreSavedAndLoadedInOneTransaction()
        {
            BackupPolicyOperation operation = Operation();
            BackupPolicyOperation loaded = new BackupPolicyOperation(BackupType.Full);
            using (SqlConnection connection = SqlServerHelper.OpenConnection(server.Connection("SQLsafeRepository")))
            using (SqlTransaction transaction = connection.BeginTransaction())
            {
                // Save and Load share one transaction and the key 41, so Load reads the rows Save
                // just wrote, before the commit.
                operation.Save(connection, transaction, 41);
                loaded.Load(connection, transaction, 41);
                transaction.Commit();
            }
            Assert.Equal(operation, loaded);
            Assert.Equal(new[] { "/mirror1/%database%.safe", " ", "/mirror2/%database%.safe" }, loaded.Location.Paths);
            Assert.Equal("DOM", loaded.WindowsCredential.Domain);
            Assert.Equal(operation.Schedule, loaded.Schedule);
            Assert.Contains("rpc mc_SaveBackupPolicyOperationLocationPath", server.Output());

            // Loading the same key into a Log operation throws ApplicationException instead of
            // returning an empty operation.
            using (SqlConnection connection = SqlServerHelper.OpenConnection(server.Connection("SQLsafeRepository")))
                Assert.Throws<ApplicationException>(() => new BackupPolicyOperation(BackupType.Log).Load(connection, null, 41));
        }

        [Fact]
        public void OperationRulesCloneAndJobStepNames()
        {
            // Log operations drop object-level recovery and logins, and File operations drop
            // cross-blade, even when these are set in the initializer. A null retry setting reads
            // back as IoErrorRetrySettings.Disabled.
            BackupPolicyOperation log = new BackupPolicyOperation(BackupType.Log) { UseObjectLevelRecovery = true, IncludeLogins = true };
            Assert.False(log.UseObjectLevelRecovery || log.IncludeLogins);
            BackupPolicyOperation file = new BackupPolicyOperation(BackupType.File) { UseCrossBlade = true };
            Assert.False(file.UseCrossBlade);
            Assert.Equal(IoErrorRetrySettings.Disabled, new BackupPolicyOperation(BackupType.Full) { IoRetrySettings = null }.IoRetrySettings);

            BackupPolicyOperation operation = Operation();
            // The clone has its own Paths list, so adding to it makes the two operations differ.
            BackupPolicyOperation clone = operation.Clone();
            Assert.Equal(operation, clone);
            clone.Location.Paths.Add("/mirror3");
            Assert.NotEqual(operation, clone);
            BackupPolicyOperation plain = new BackupPolicyOperation(BackupType.Full);
            // A new operation already has at least two default paths, and its clone's list is just
            // as independent.
            clone = plain.Clone();
            clone.Location.Paths[1] = "/other";
            Assert.False(plain.Location.Equals(clone.Location));
            Assert.Equal("Melretro SQLsafe DB backup job for all user databases", operation.GetJobStepName(DatabaseBackupMode.User));
            Assert.Equal("Melretro SQLsafe backup job step", operation.GetJobStepName(DatabaseBackupMode.Specific));
        }

        [Fact]
        public void OperationsBecomeBackupConfigs()
        {
            PolicyInstanceInfo instance = new PolicyInstanceInfo(@"HOST\INST", DatabaseBackupMode.Specific) { AuthToken = new SqlServerAuthToken("sa", "pw", SecurityModel.User) };
            Guid policy = Guid.NewGuid();
            BackupOperationConfig config = Operation().CreateConfig(instance, policy, "Nightly", false);
            Assert.Equal("Full backup for policy Nightly", config.BackupSetName);
            Assert.Equal(StorageDevice.File, config.StorageType);
            Assert.Equal("/backups/%database%_%backuptype%.safe", config.BackupFilename);
            Assert.Equal(new[] { "/mirror1/%database%.safe", "/mirror2/%database%.safe" }, config.MirrorBackupFiles);
            Assert.True(config.DeleteOldArchives && config.DeleteOldMirrors && config.FailOnMirrorError);
            Assert.Equal(TimeSpan.FromDays(3), config.DeleteTimePeriod);
            Assert.Equal(TimeSpan.FromDays(14), config.DeleteMirrorTimePeriod);
            Assert.Equal(@"HOST\INST", config.CompleteServerInstanceName);
            Assert.Equal("sa", config.SqlServerUsername);
            Assert.Equal(@"DOM\svc", config.WindowsUsername);
            Assert.Equal("key", config.EncryptionPrivateKey);
            Assert.Equal(policy, config.PolicyGuid);
            config.DatabaseName = "Sales";
            // The command line gives retention as the scalar joined to its unit.
            Assert.Contains("-Delete 3Days -DeleteMirror 2Weeks", new CliScriptGenerator().GetScript(config));

            BackupPolicyOperation striped = Operation();
            // With DiskStriped, the backup file is the first path instead of the archive location.
            striped.Location.Type = PolicyLocationType.DiskStriped;
            config = striped.CreateConfig(instance, policy, "Nightly", false);
            Assert.Equal("/mirror1/%database%.safe", config.BackupFilename);
            Assert.Equal(new[] { " " }, config.StripedBackupFiles);

            BackupPolicyOperation tsm = Operation();
            tsm.Location.Type = PolicyLocationType.Tsm;
            tsm.Location.ManagementClass = "MC";
            // Here storage becomes tape, the management class goes into StorageConfigOptions, and
            // encryption comes back as AES_256_CAPI. The script writes the class in lower case.
            config = tsm.CreateConfig(instance, policy, "Nightly", true);
            Assert.Equal(StorageDevice.Tape, config.StorageType);
            Assert.Equal("MC", config.StorageConfigOptions[TSMOption.ManagementClass]);
            Assert.Equal(EncryptionType.AES_256_CAPI, config.EncryptionType);
            Assert.Contains("-TsmManagementClass mc", new CliScriptGenerator().GetScript(config, new[] { "db" }, null));
        }

        [Fact]
        public void DatabaseBackupTimesByType()
        {
            // With UtcOffset -5, the 10:00 failure is shown as 05:00 followed by (GMT-5), and an
            // offset of 0 gives plain (GMT). File has no stored backup time, so asking for it
            // throws.
            DatabaseBackupInfo info = new DatabaseBackupInfo { LastFullBackup = new DateTime(2030, 1, 1), LastLogFailure = new DateTime(2030, 1, 2, 10, 0, 0), UtcOffset = -5 };
            Assert.Equal(new DateTime(2030, 1, 1), info.GetSuccessBackupTime(BackupType.Full));
            Assert.Equal(new DateTime(2030, 1, 2, 10, 0, 0), info.GetFailedBackupTime(BackupType.Log));
            Assert.Throws<InvalidOperationException>(() => info.GetSuccessBackupTime(BackupType.File));
            Assert.Equal(new DateTime(2030, 1, 2, 5, 0, 0) + " (GMT-5)", info.GetNonLocalTimeString(info.LastLogFailure));
            info.UtcOffset = 0;
            Assert.EndsWith("(GMT)", info.GetNonLocalTimeString(info.LastLogFailure));
        }

        [Fact]
        public void PolicyJobsLiveInMsdb()
        {
            SqlServerJobInfo owner = new SqlServerJobInfo("HOST", BackupType.Full);
            // The Guid in the name makes each run create a new job in msdb.
            PolicyJobInfo job = new PolicyJobInfo(server.Connection("SQLsafeRepository"), owner) { JobName = "Policy job " + Guid.NewGuid(), InstanceInfo = new PolicyInstanceInfo("HOST", DatabaseBackupMode.All) };
            job.Meta.Description = "nightly";
            job.Step.StepName = Operation().GetJobStepName(DatabaseBackupMode.All);
            job.Step.Command = new CliScriptGenerator().GetScript(new BackupOperationConfig { DatabaseName = "db", BackupFilename = "f.safe" });
            PolicyScheduleTests.Weekly().UpdateJobScheduleInfo(job.Schedule);
            // The job does not exist before Save. Save fills the owner's JobId, after which three
            // of the enumerated parts report Exists.
            Assert.Equal(PolicyJobExistenceType.NotExists, job.Meta.CheckExistence());

            job.Save();
            Assert.NotEqual(Guid.Empty, owner.JobId);
            Assert.Equal(3, PolicyJobInfo.EnumerateParts(new[] { job }).Count(p => p.CheckExistence() == PolicyJobExistenceType.Exists));

            // A job with the same name but another owner sees the job as part of another policy,
            // and saving it fails with SqlException.
            SqlServerJobInfo otherOwner = new SqlServerJobInfo("HOST", BackupType.Full) { JobName = job.JobName };
            PolicyJobInfo other = new PolicyJobInfo(server.Connection("msdb"), otherOwner) { JobName = job.JobName };
            Assert.Equal(PolicyJobExistenceType.ExistsOtherPolicy, other.Meta.CheckExistence());
            Assert.Equal("Exists, part of another policy", other.Meta.ExistenceTypeString);
            Assert.Throws<SqlException>(() => other.Save());

            // Local changes to the description or schedule make those parts report ExistsMismatch
            // until Update writes them back.
            job.Meta.Description = "changed";
            job.Schedule.FrequencyInterval = 64;
            Assert.Equal(PolicyJobExistenceType.ExistsMismatch, job.Meta.CheckExistence());
            Assert.Equal(PolicyJobExistenceType.ExistsMismatch, job.Schedule.CheckExistence());
            job.Update();
            Assert.Equal(PolicyJobExistenceType.Exists, job.Meta.CheckExistence());

            // Loading by JobId alone reads back the name and schedule, and the result equals the
            // saved job.
            PolicyJobInfo loaded = new PolicyJobInfo(server.Connection("msdb"), new SqlServerJobInfo("HOST", BackupType.Full) { JobId = owner.JobId });
            loaded.Load();
            Assert.True(loaded.Equals(job));
            Assert.Equal(job.JobName, loaded.JobName);
            Assert.Equal(64, loaded.Schedule.FrequencyInterval);

            // Clone with another owner keeps equality and the instance info but takes that owner's
            // JobId.
            PolicyJobInfo clone = job.Clone(otherOwner);
            Assert.True(clone.Equals(job));
            Assert.Equal("HOST", clone.InstanceInfo.SqlServerName);
            Assert.Equal(otherOwner.JobId, clone.JobId);

            // GetSqlServerJobInfo returns the saved JobId. Matches fails for a Log job with
            // another Id and for jobs that differ in server and type.
            SqlServerJobInfo info = job.Meta.GetSqlServerJobInfo();
            Assert.Equal(owner.JobId, info.JobId);
            Assert.True(info.Matches(owner) && info.Clone().Matches(info));
            Assert.False(info.Matches(new SqlServerJobInfo("HOST", BackupType.Log) { JobId = Guid.NewGuid(), JobName = job.JobName }));
            Assert.False(new SqlServerJobInfo("A", BackupType.Full).Matches(new SqlServerJobInfo("B", BackupType.Log)));

            // Once Meta.Delete removes the job, Update and Delete both throw SqlException.
            job.Meta.Delete();
            Assert.Equal(PolicyJobExistenceType.NotExists, job.Meta.CheckExistence());
            Assert.Throws<SqlException>(() => job.Update());
            Assert.Throws<SqlException>(() => job.Delete());
            // The empty sa password makes the login fail, and both Load and CheckExistence surface
            // that as SqlException.
            PolicyJobInfo refused = new PolicyJobInfo(new SqlServerConnectionInfo(server.Server, "msdb", SecurityModel.User, "sa", ""), owner);
            Assert.Throws<SqlException>(() => refused.Load());
            Assert.Throws<SqlException>(() => refused.Meta.CheckExistence());
            Assert.Contains("rpc msdb.dbo.sp_add_jobschedule", server.Output());
        }
    }
}
