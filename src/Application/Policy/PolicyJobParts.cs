/*
 * Maps the three pieces of a policy's SQL Server Agent job (the job itself, its one step and its
 * schedule) onto msdb's stored procedures, each class naming its add, update, delete and help
 * procedures in its constructor and overriding PolicyJobPart's save, update, load, delete and
 * existence-check hooks. The parent PolicyJobInfo is the shared state: the job part writes the id
 * that sp_add_job returns and the name it loads into it, while the step and schedule parts send
 * JobId with every call. The step and schedule can therefore only be added once the job part has
 * created the job in msdb. Each existence check reports NotExists, Exists or ExistsMismatch by
 * comparing the stored values with the fields here; only the job part can report
 * ExistsOtherPolicy.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    #region PolicyJobMetaInfo Class

    /// <summary>
    /// The SQL Server Agent job of a policy: its name, description and whether it is enabled.
    /// </summary>
    [Serializable]
    public class PolicyJobMetaInfo : PolicyJobPart
    {
        /// <summary>
        /// The setter and LoadData both keep this non-null, so a job with no description compares
        /// as an empty string in CheckExistenceData and Equals.
        /// </summary>
        private string description = string.Empty;
        private bool enabled = true;

        public PolicyJobMetaInfo(PolicyJobInfo parent) : base(parent)
        {
            spAddCommand = "msdb.dbo.sp_add_job";
            spUpdateCommand = "msdb.dbo.sp_update_job";
            spDeleteCommand = "msdb.dbo.sp_delete_job";
            spHelpCommand = "msdb.dbo.sp_help_job";
        }

        public string Description
        {
            get { return description; }
            // Null becomes an empty string before EnforceLength gets the 512 limit; the step and
            // schedule names use the same pattern with 128.
            set { description = value ?? string.Empty; EnforceLength(ref description, 512, false); }
        }

        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        public override PolicyJobDataType JobDataType { get { return PolicyJobDataType.Job; } }

        public override string JobDataTypeString { get { return "Job"; } }

        /// <summary>
        /// Adds the job and targets it at the local server; the job's new id goes to the owner.
        /// </summary>
        protected override void SaveData(SqlConnection connection)
        {
            using (SqlCommandBuilder command = new SqlCommandBuilder(connection))
            {
                command.AddParam(JobName, paramJobName);
                command.AddParam(description, "description");
                command.AddParam(enabled, "enabled");
                // Guid.Empty only gives the output parameter its type; sp_add_job fills it with
                // the id of the job it creates.
                SqlParameter jobId = command.AddParam(Guid.Empty, paramJobId, ParameterDirection.Output);
                command.ExecuteStoredProcNonQuery(spAddCommand);
                // The new id is stored on the parent before anything else runs, because
                // sp_add_jobserver below and every later step, schedule, update and delete call
                // address the job by JobId.
                Parent.JobId = (Guid)jobId.Value;

                command.Clear();
                command.AddParam(JobId, paramJobId);
                // SQL Server Agent only runs a job that has a target server, so a job added
                // without this call would exist but never run; "(local)" targets the server the
                // connection is on.
                command.AddParam("(local)", "server_name");
                command.ExecuteStoredProcNonQuery("msdb.dbo.sp_add_jobserver");
            }
        }

        protected override void UpdateData(SqlConnection connection)
        {
            using (SqlCommandBuilder command = new SqlCommandBuilder(connection))
            {
                command.AddParam(JobId, paramJobId);
                // The job is found by its id, so new_name can rename it in place when JobName has
                // changed.
                command.AddParam(JobName, "new_name");
                command.AddParam(description, "description");
                command.AddParam(enabled, "enabled");
                command.ExecuteStoredProcNonQuery(spUpdateCommand);
            }
        }

        protected override void LoadData(SqlConnection connection)
        {
            DataRow row = Help(connection, true);
            if (row != null)
            {
                // Loading writes the stored name back onto the parent, so JobName afterwards
                // reflects msdb rather than what was set before.
                Parent.JobName = ReadColumn<string>("name", row);
                description = ReadColumn<string>("description", row) ?? string.Empty;
                // sp_help_job returns enabled as a tinyint, read here as a byte; any nonzero value
                // counts as enabled.
                enabled = ReadColumn<byte>("enabled", row) != 0;
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            using (SqlCommandBuilder command = new SqlCommandBuilder(connection))
            {
                command.AddParam(JobId, paramJobId);
                command.ExecuteStoredProcNonQuery(spDeleteCommand);
            }
        }

        /// <summary>
        /// Finds the job by its id: missing, matching or not; a job of this name with another id belongs to another policy.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            // An empty JobId means the job was never saved or loaded, so the id lookup is skipped.
            // For example, with JobId empty and a job already named JobName, the name lookup finds
            // a row and the result is ExistsOtherPolicy; if JobId is set but no job has that id, a
            // job with the same name also gives ExistsOtherPolicy.
            DataRow row = JobId == Guid.Empty ? null : Help(connection, true);
            if (row == null)
                return Help(connection, false) == null ? PolicyJobExistenceType.NotExists : PolicyJobExistenceType.ExistsOtherPolicy;
            // The stored description is normalised to empty the same way LoadData does, so a null
            // in msdb matches an empty field here.
            bool matches = ReadColumn<string>("name", row) == JobName &&
                           (ReadColumn<string>("description", row) ?? string.Empty) == description &&
                           (ReadColumn<byte>("enabled", row) != 0) == enabled;
            return matches ? PolicyJobExistenceType.Exists : PolicyJobExistenceType.ExistsMismatch;
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobMetaInfo other = info as PolicyJobMetaInfo;
            // JobId is not compared, so two parts for different jobs with the same name,
            // description and enabled flag are equal.
            return other != null && other.JobName == JobName && other.description == description && other.enabled == enabled;
        }

        /// <summary>
        /// Gets the job's row from sp_help_job, looked up by id or by name, or null where there is none.
        /// </summary>
        private DataRow Help(SqlConnection connection, bool byId)
        {
            SqlCommandBuilder command = new SqlCommandBuilder(connection);
            if (byId)
                command.AddParam(JobId, paramJobId);
            else
                command.AddParam(JobName, paramJobName);
            DataTable table = command.ExecuteStoredProc(spHelpCommand);
            // A null table is treated as there being no such job.
            return table == null ? null : table.Rows[0];
        }
    }

    #endregion

    #region PolicyJobStepInfo Class

    /// <summary>
    /// The step of a policy's SQL Server Agent job: the command line it runs.
    /// </summary>
    [Serializable]
    public class PolicyJobStepInfo : PolicyJobPart
    {
        /// <summary>
        /// Every call addresses step 1, so this part reads and writes a single step per job.
        /// </summary>
        private const int StepId = 1;
        private string stepName = string.Empty;
        private string command = string.Empty;

        public PolicyJobStepInfo(PolicyJobInfo parent) : base(parent)
        {
            spAddCommand = "msdb.dbo.sp_add_jobstep";
            spUpdateCommand = "msdb.dbo.sp_update_jobstep";
            spDeleteCommand = "msdb.dbo.sp_delete_jobstep";
            spHelpCommand = "msdb.dbo.sp_help_jobstep";
        }

        public string StepName
        {
            get { return stepName; }
            set { stepName = value ?? string.Empty; EnforceLength(ref stepName, 128, false); }
        }

        /// <summary>
        /// The command line the step runs.
        /// </summary>
        public string Command
        {
            get { return command; }
            // Unlike StepName, the command has no length limit applied.
            set { command = value ?? string.Empty; }
        }

        public override PolicyJobDataType JobDataType { get { return PolicyJobDataType.Step; } }

        public override string JobDataTypeString { get { return "Job step"; } }

        protected override void SaveData(SqlConnection connection)
        {
            Execute(connection, spAddCommand, true);
        }

        protected override void UpdateData(SqlConnection connection)
        {
            Execute(connection, spUpdateCommand, true);
        }

        protected override void LoadData(SqlConnection connection)
        {
            DataRow row = Help(connection);
            if (row != null)
            {
                stepName = ReadColumn<string>("step_name", row);
                command = ReadColumn<string>("command", row);
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            // Deletion passes only the job id and step id; withValues is false so no name,
            // subsystem or command is sent.
            Execute(connection, spDeleteCommand, false);
        }

        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            DataRow row = Help(connection);
            if (row == null)
                return PolicyJobExistenceType.NotExists;
            // Only the name and command are compared; the subsystem that Execute sends is not read
            // back, so a stored step with another subsystem still counts as Exists.
            return ReadColumn<string>("step_name", row) == stepName && ReadColumn<string>("command", row) == command
                ? PolicyJobExistenceType.Exists : PolicyJobExistenceType.ExistsMismatch;
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobStepInfo other = info as PolicyJobStepInfo;
            return other != null && other.stepName == stepName && other.command == command;
        }

        private void Execute(SqlConnection connection, string procName, bool withValues)
        {
            using (SqlCommandBuilder builder = new SqlCommandBuilder(connection))
            {
                builder.AddParam(JobId, paramJobId);
                builder.AddParam(StepId, "step_id");
                if (withValues)
                {
                    builder.AddParam(stepName, "step_name");
                    // The CmdExec subsystem makes SQL Server Agent run the command as an
                    // operating-system command line rather than as T-SQL.
                    builder.AddParam("CmdExec", "subsystem");
                    builder.AddParam(command, "command");
                }
                builder.ExecuteStoredProcNonQuery(procName);
            }
        }

        private DataRow Help(SqlConnection connection)
        {
            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            builder.AddParam(StepId, "step_id");
            DataTable table = builder.ExecuteStoredProc(spHelpCommand);
            return table == null ? null : table.Rows[0];
        }
    }

    #endregion

    #region PolicyJobScheduleInfo Class

    /// <summary>
    /// The schedule of a policy's SQL Server Agent job, in SQL Server Agent's codes.
    /// </summary>
    [Serializable]
    public class PolicyJobScheduleInfo : PolicyJobPart
    {
        private string name = string.Empty;

        public PolicyJobScheduleInfo(PolicyJobInfo parent) : base(parent)
        {
            spAddCommand = "msdb.dbo.sp_add_jobschedule";
            spUpdateCommand = "msdb.dbo.sp_update_jobschedule";
            spDeleteCommand = "msdb.dbo.sp_delete_jobschedule";
            spHelpCommand = "msdb.dbo.sp_help_jobschedule";
            // These defaults are the largest YYYYMMDD date and the HHMMSS time 23:59:59, so a
            // schedule has no end unless one is set; ActiveStartDate and ActiveStartTime stay 0
            // until assigned.
            ActiveEndDate = 99991231;
            ActiveEndTime = 235959;
        }

        public string Name
        {
            get { return name; }
            set { name = value ?? string.Empty; EnforceLength(ref name, 128, false); }
        }

        /// <summary>
        /// Dates are integers in YYYYMMDD form and times in HHMMSS form, as msdb stores them; for
        /// example 1:30 PM is 133000.
        /// </summary>
        public int ActiveStartDate { get; set; }
        public int ActiveStartTime { get; set; }
        public int ActiveEndDate { get; set; }
        public int ActiveEndTime { get; set; }
        /// <summary>
        /// The frequency fields hold SQL Server Agent's raw codes for type, interval, subday unit
        /// and count, relative week and recurrence factor, and are passed through unchanged.
        /// </summary>
        public int Frequencytype { get; set; }
        public int FrequencyInterval { get; set; }
        public int FrequencyRecurrenceFactor { get; set; }
        public int FrequencyRelativeInterval { get; set; }
        public int FrequencySubdayInterval { get; set; }
        public int FrequencySubdayType { get; set; }

        public override PolicyJobDataType JobDataType { get { return PolicyJobDataType.Schedule; } }

        public override string JobDataTypeString { get { return "Job schedule"; } }

        protected override void SaveData(SqlConnection connection)
        {
            Execute(connection, spAddCommand, true);
        }

        protected override void UpdateData(SqlConnection connection)
        {
            Execute(connection, spUpdateCommand, true);
        }

        protected override void LoadData(SqlConnection connection)
        {
            DataRow row = Help(connection);
            if (row != null)
            {
                name = ReadColumn<string>("schedule_name", row);
                Frequencytype = ReadColumn<int>("freq_type", row);
                FrequencyInterval = ReadColumn<int>("freq_interval", row);
                FrequencySubdayType = ReadColumn<int>("freq_subday_type", row);
                FrequencySubdayInterval = ReadColumn<int>("freq_subday_interval", row);
                FrequencyRelativeInterval = ReadColumn<int>("freq_relative_interval", row);
                FrequencyRecurrenceFactor = ReadColumn<int>("freq_recurrence_factor", row);
                ActiveStartDate = ReadColumn<int>("active_start_date", row);
                ActiveEndDate = ReadColumn<int>("active_end_date", row);
                ActiveStartTime = ReadColumn<int>("active_start_time", row);
                ActiveEndTime = ReadColumn<int>("active_end_time", row);
            }
        }

        protected override void DeleteData(SqlConnection connection)
        {
            Execute(connection, spDeleteCommand, false);
        }

        protected override PolicyJobExistenceType CheckExistenceData(SqlConnection connection)
        {
            DataRow row = Help(connection);
            if (row == null)
                return PolicyJobExistenceType.NotExists;
            // A second part on the same parent is filled from msdb by LoadData and compared with
            // this one through Equals, so any differing field, including the name, gives
            // ExistsMismatch.
            PolicyJobScheduleInfo stored = new PolicyJobScheduleInfo(Parent);
            stored.LoadData(connection);
            return Equals(stored) ? PolicyJobExistenceType.Exists : PolicyJobExistenceType.ExistsMismatch;
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobScheduleInfo other = info as PolicyJobScheduleInfo;
            return other != null && other.name == name && other.Frequencytype == Frequencytype &&
                   other.FrequencyInterval == FrequencyInterval && other.FrequencySubdayType == FrequencySubdayType &&
                   other.FrequencySubdayInterval == FrequencySubdayInterval && other.FrequencyRelativeInterval == FrequencyRelativeInterval &&
                   other.FrequencyRecurrenceFactor == FrequencyRecurrenceFactor && other.ActiveStartDate == ActiveStartDate &&
                   other.ActiveEndDate == ActiveEndDate && other.ActiveStartTime == ActiveStartTime && other.ActiveEndTime == ActiveEndTime;
        }

        private void Execute(SqlConnection connection, string procName, bool withValues)
        {
            using (SqlCommandBuilder builder = new SqlCommandBuilder(connection))
            {
                builder.AddParam(JobId, paramJobId);
                // The job id and schedule name identify the schedule for add, update and delete
                // alike; deletion sends only these two.
                builder.AddParam(name, "name");
                if (withValues)
                {
                    // Add and update always send the schedule as enabled; no enabled value is kept
                    // in this class, loaded back or compared.
                    builder.AddParam(true, "enabled");
                    builder.AddParam(Frequencytype, "freq_type");
                    builder.AddParam(FrequencyInterval, "freq_interval");
                    builder.AddParam(FrequencySubdayType, "freq_subday_type");
                    builder.AddParam(FrequencySubdayInterval, "freq_subday_interval");
                    builder.AddParam(FrequencyRelativeInterval, "freq_relative_interval");
                    builder.AddParam(FrequencyRecurrenceFactor, "freq_recurrence_factor");
                    builder.AddParam(ActiveStartDate, "active_start_date");
                    builder.AddParam(ActiveEndDate, "active_end_date");
                    builder.AddParam(ActiveStartTime, "active_start_time");
                    builder.AddParam(ActiveEndTime, "active_end_time");
                }
                builder.ExecuteStoredProcNonQuery(procName);
            }
        }

        private DataRow Help(SqlConnection connection)
        {
            SqlCommandBuilder builder = new SqlCommandBuilder(connection);
            builder.AddParam(JobId, paramJobId);
            // The schedule is looked up by job id plus this part's current name, so after Name
            // changes, loads and checks look for the new name in msdb.
            builder.AddParam(name, "schedule_name");
            DataTable table = builder.ExecuteStoredProc(spHelpCommand);
            // As with the job and step, a null table means no schedule was found and yields null.
            return table == null ? null : table.Rows[0];
        }
    }

    #endregion
}
