// Example: a nightly full backup policy operation for one database, its schedule text and the
// console program's command line made from it; with a SQL Server address on the command line
// (e.g. 127.0.0.1,14330 for the stand-in), the operation is also saved and loaded back.
using System;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace PolicyExample
{
    internal static class Program
    {
        /// <summary>
        /// With no arguments, only the schedule and the command line are printed. A first argument
        /// is taken as the SQL Server address and adds the save-and-load round trip. Main always
        /// returns 0.
        /// </summary>
        private static int Main(string[] args)
        {
            BackupPolicyOperation operation = new BackupPolicyOperation(BackupType.Full) { UseChecksums = true, ThreadCount = 2 };
            operation.Location.ArchiveLocation = "/backups/%instance%_%database%_%backuptype%_%timestamp%.safe";
            operation.Schedule.Occurrence.OccurrenceType = SqlJobScheduleOccurrenceType.Weekly;
            // The enum is written with its full name because using System also brings in
            // System.DayOfWeek, which would make the bare name ambiguous. The two flags combine
            // with | into one value.
            operation.Schedule.Occurrence.DaysOfWeek = Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek.Monday | Melretro.SQLsafe.Shared.Application.Policy.DayOfWeek.Thursday;
            operation.Schedule.Frequency.StartTime = DateTime.Today.AddHours(22);
            operation.Schedule.ActiveStartDate = DateTime.Today.AddDays(1);
            Console.WriteLine("Schedule: " + operation.Schedule);

            PolicyInstanceInfo instance = new PolicyInstanceInfo("HOST", DatabaseBackupMode.Specific);
            BackupOperationConfig config = operation.CreateConfig(instance, Guid.NewGuid(), "Nightly", false);
            // Set after CreateConfig and before the filename macro step, which takes the database
            // name as an argument.
            config.DatabaseName = "Sales";
            config.BackupFilename = FilenameMacro.Apply(config.BackupFilename, config.DatabaseName, instance.InstanceName, config.BackupType);
            Console.WriteLine("Command line: " + new CliScriptGenerator().GetScript(config, new[] { config.DatabaseName }, null).Trim());

            if (args.Length > 0)
            {
                BackupPolicyOperation loaded = new BackupPolicyOperation(BackupType.Full);
                // If Save or Load throws, Commit is skipped, and disposing the uncommitted
                // transaction rolls it back.
                using (SqlConnection connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(args[0], "SQLsafeRepository", SecurityModel.User, "sa", "example")))
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    operation.Save(connection, transaction, 1);
                    // Load runs in the same transaction as Save and with the same id, so it reads
                    // the rows just written, before the commit.
                    loaded.Load(connection, transaction, 1);
                    transaction.Commit();
                }
                Console.WriteLine("Saved and loaded on {0}: {1}", args[0], loaded.Equals(operation) ? "the same operation" : "a different operation");
            }
            return 0;
        }
    }
}
