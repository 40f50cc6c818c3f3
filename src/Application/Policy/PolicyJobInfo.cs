/*
 * Models a policy job stored against msdb as three parts (meta, step and schedule), each built
 * with a back reference to this object. The base class's connection-taking hooks are routed to
 * those parts. Save, update and load call all three in the order meta, step, schedule, while
 * delete calls only meta. The existence check stops at the first part not reported as existing.
 * The job id is read from and written to the owner, not kept here, and the owner is skipped by
 * serialization, so Clone attaches a new owner after a serialized copy.
 */
namespace Melretro.SQLsafe.Shared.Application.Policy
{
    using System;
    using System.Collections.Generic;
    using Backup;
    using SQLsafe.Shared;
    using SQLsafe.Shared.Service.Backup;

    [Serializable]
    public class PolicyJobInfo : PolicyJobBase
    {
        #region Fields

        private SqlServerConnectionInfo connectionInfoValue;
        /// <summary>
        /// Excluded from serialization, so a serialized copy has no owner until Clone assigns one;
        /// JobId reads through this field.
        /// </summary>
        [NonSerialized]
        private IPolicyJobOwner ownerValue;
        private PolicyJobMetaInfo metaValue;
        private PolicyJobStepInfo stepValue;
        private PolicyJobScheduleInfo scheduleValue;

        private string jobNameValue;
        private PolicyOperationType operationTypeValue;
        private BackupType backupOperationTypeValue;
        private PolicyInstanceInfo instanceInfoValue;

        #endregion Fields

        #region C-tors

        public PolicyJobInfo(SqlServerConnectionInfo connectionInfo, IPolicyJobOwner owner)
        {
            ArgumentHelper.AssertNotNull(connectionInfo, "connectionInfo");
            ArgumentHelper.AssertNotNull(owner, "owner");
            connectionInfoValue = connectionInfo;
            // Sets the database name on the given connection info to msdb, so the parts work
            // against msdb whatever database the caller supplied.
            connectionInfoValue.DatabaseName = "msdb";
            ownerValue = owner;
            // The parts are created here with this object passed in and are never replaced, so
            // Meta, Step and Schedule are never null after construction.
            metaValue = new PolicyJobMetaInfo(this);
            stepValue = new PolicyJobStepInfo(this);
            scheduleValue = new PolicyJobScheduleInfo(this);
            // A new job defaults to a full backup until the caller changes these.
            operationTypeValue = PolicyOperationType.Backup;
            backupOperationTypeValue = BackupType.Full;
        }

        #endregion C-tors

        #region Properties

        public PolicyJobMetaInfo Meta { get { return metaValue; } }
        public PolicyJobStepInfo Step { get { return stepValue; } }
        public PolicyJobScheduleInfo Schedule { get { return scheduleValue; } }

        public string JobName
        {
            get
            {
                return jobNameValue;
            }
            set
            {
                jobNameValue = value;
                // The 128-character limit is applied first and trailing whitespace is trimmed
                // afterwards, so a cut name can end up shorter than 128.
                EnforceLength(ref jobNameValue, 128, false);
                if (!String.IsNullOrEmpty(jobNameValue))
                    jobNameValue = jobNameValue.TrimEnd();
            }
        }

        public Guid JobId
        {
            get
            {
                // Works only while an owner is set; the constructor and Clone both require one.
                return ownerValue.JobGuid;
            }
            set
            {
                ownerValue.JobGuid = value;
            }
        }

        public PolicyOperationType OperationType
        {
            get { return operationTypeValue; }
            set { operationTypeValue = value; }
        }

        public BackupType BackupOperationType
        {
            get { return backupOperationTypeValue; }
            set { backupOperationTypeValue = value; }
        }

        public DatabaseStatisticType StatType
        {
            // Puts the operation type above the low four bits and adds the backup type; if the
            // operation value were 1 and the backup value 2, this gives 16 + 2 = 18.
            get { return (DatabaseStatisticType) ((int)operationTypeValue << 4) + ((int) backupOperationTypeValue); }
        }

        public PolicyInstanceInfo InstanceInfo
        {
            get { return instanceInfoValue; }
            set { instanceInfoValue = value; }
        }

        #endregion Properties

        #region Public methods

        protected override void SaveData(System.Data.SqlClient.SqlConnection connection)
        {
            metaValue.Save();
            stepValue.Save();
            scheduleValue.Save();
        }

        protected override void UpdateData(System.Data.SqlClient.SqlConnection connection)
        {
            metaValue.Update();
            stepValue.Update();
            scheduleValue.Update();
        }

        protected override void LoadData(System.Data.SqlClient.SqlConnection connection)
        {
            metaValue.Load();
            stepValue.Load();
            scheduleValue.Load();
        }

        protected override void DeleteData(System.Data.SqlClient.SqlConnection connection)
        {
            // Unlike save, update and load, only the meta part is called here.
            metaValue.Delete();
        }

        /// <summary>
        /// Checks the job, its step and its schedule in turn; the first part that does not exist as
        /// saved gives the result.
        /// </summary>
        protected override PolicyJobExistenceType CheckExistenceData(System.Data.SqlClient.SqlConnection connection)
        {
            // Wrapping this job in a one-element array reuses EnumerateParts, so parts are checked
            // meta, then step, then schedule.
            foreach (PolicyJobPart part in EnumerateParts(new PolicyJobInfo[] { this }))
            {
                PolicyJobExistenceType existence = part.CheckExistence();
                if (existence != PolicyJobExistenceType.Exists)
                    return existence;
            }
            return PolicyJobExistenceType.Exists;
        }

        public override SqlServerConnectionInfo ConnectionInfo
        {
            get { return connectionInfoValue; }
            set { connectionInfoValue = value; }
        }

        public override bool Equals<T>(T info)
        {
            PolicyJobInfo jobInfo = info as PolicyJobInfo;
            if (jobInfo == null) return false;

            // Only the three parts are compared; name, id, operation types and instance info do
            // not affect equality.
            return (metaValue.Equals(jobInfo.Meta) && stepValue.Equals(jobInfo.Step) && scheduleValue.Equals(jobInfo.Schedule));
        }

        public PolicyJobInfo Clone(IPolicyJobOwner newOwner)
        {
            ArgumentHelper.AssertNotNull(newOwner, "newOwner");
            // Makes a deep copy by serializing; the non-serialized owner comes back unset, hence
            // the next line.
            PolicyJobInfo result = ArgumentHelper.CloneSerializableObject(this);
            result.ownerValue = newOwner;
            return result;
        }

        #endregion Public methods

        #region Public static methods

        /// <summary>
        /// Lazy iterator: nothing runs until enumeration, then it yields meta, step and schedule
        /// for each job in the order given.
        /// </summary>
        public static IEnumerable<PolicyJobPart> EnumerateParts(IEnumerable<PolicyJobInfo> infos)
        {
            foreach (PolicyJobInfo info in infos)
            {
                yield return info.Meta;
                yield return info.Step;
                yield return info.Schedule;
            }
        }

        #endregion Public static methods
    }

}
