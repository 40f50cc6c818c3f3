/*
 * Tracks a SQL Server job for one instance and backup type: its job ID, name, description,
 * creation status and status message. The instance and backup type are fixed at construction,
 * while the other fields are filled in later through their setters. JobId and the explicit
 * IPolicyJobOwner.JobGuid read and write the same field, and Matches treats two objects as the
 * same job either by that ID or by instance, backup type and name.
 */
using System;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public class SqlServerJobInfo : IPolicyJobOwner
    {
        private readonly string instanceName;
        private readonly BackupType backupType;
        /// <summary>
        /// A new job starts as Working with an empty message, the empty Guid as ID and an empty
        /// name and description; Matches treats the empty Guid as having no ID yet.
        /// </summary>
        private JobCreationStatus creationStatus = JobCreationStatus.Working;
        private string statusMessage = string.Empty;
        private Guid jobGuid = Guid.Empty;
        private string jobName = string.Empty;
        private string jobDescription = string.Empty;

        public SqlServerJobInfo(string instanceName, BackupType backupType)
        {
            this.instanceName = instanceName;
            this.backupType = backupType;
        }

        #region public properties

        public JobCreationStatus CreationStatus
        {
            get { return creationStatus; }
            set { creationStatus = value; }
        }

        public string StatusMessage
        {
            get { return statusMessage; }
            set { statusMessage = value; }
        }

        public Guid JobId
        {
            get { return jobGuid; }
            set { jobGuid = value; }
        }

        public string InstanceName
        {
            get { return instanceName; }
        }

        public BackupType BackupType
        {
            get { return backupType; }
        }

        public string BackupTypeString
        {
            get
            {
                // Maps the backup type to a short label, with Differential becoming "Diff"; any
                // other type yields an empty string.
                switch (backupType)
                {
                    case BackupType.Full: return "Full";
                    case BackupType.Differential: return "Diff";
                    case BackupType.Log: return "Log";
                    case BackupType.File: return "File";
                    default: return string.Empty;
                }
            }
        }

        public string JobName
        {
            get { return jobName; }
            // Null is stored as empty, so the name is never null when Matches calls Equals on it.
            set { jobName = value ?? string.Empty; }
        }

        public string JobDescription
        {
            get { return jobDescription; }
            set { jobDescription = value ?? string.Empty; }
        }

        #endregion

        public SqlServerJobInfo Clone()
        {
            // The clone repeats every field; a null or empty status message becomes "", and the
            // name and description pass through setters that already hold non-null values.
            return new SqlServerJobInfo(instanceName, backupType)
            {
                JobId = jobGuid,
                StatusMessage = (string.IsNullOrEmpty(statusMessage) ? "" : string.Copy(statusMessage)),
                CreationStatus = creationStatus,
                JobName = JobName,
                JobDescription = JobDescription
            };
        }

        /// <summary>
        /// Evaluates if the given SqlServerJobInfo is a match of this SqlServerJobInfo
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        /// <remarks>
        /// A "match" is determined by the job id, or by the backup type, instance name, and job name
        /// </remarks>
        public bool Matches(SqlServerJobInfo other)
        {
            // Matching IDs are enough, unless both are still Guid.Empty. Otherwise instance and
            // job name compare case-insensitively and the backup type must be equal.
            return other != null
                   && ((other.jobGuid == jobGuid && jobGuid != Guid.Empty) ||
                       (other.instanceName.Equals(instanceName, StringComparison.CurrentCultureIgnoreCase) &&
                        other.backupType.Equals(backupType) &&
                        other.jobName.Equals(jobName, StringComparison.CurrentCultureIgnoreCase)
                       )
                      );
        }

        /// <summary>
        /// Explicit interface implementation sharing the field behind JobId, so setting the ID
        /// through either one changes both.
        /// </summary>
        Guid IPolicyJobOwner.JobGuid
        {
            get { return jobGuid; }
            set { jobGuid = value; }
        }
    }
}
