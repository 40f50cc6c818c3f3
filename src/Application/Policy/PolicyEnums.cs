using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// How often a policy alert is sent.
    /// </summary>
    [Serializable]
    public enum NotificationFrequency
    {
        Never = 0,
        Once = 1,
        Always = 2,
    }

    /// <summary>
    /// Whether a database belongs to a policy.
    /// </summary>
    [Serializable]
    public enum PolicyMembershipType
    {
        Included,
        Excluded,
    }

    /// <summary>
    /// The edit a policy part is in.
    /// </summary>
    [Serializable]
    public enum PolicyEditState
    {
        Create,
    }

    /// <summary>
    /// Which databases of an instance a policy backs up.
    /// </summary>
    [Serializable]
    public enum DatabaseBackupMode
    {
        All,
        User,
        System,
        Specific,
    }

    /// <summary>
    /// How a policy's SQL Server Agent job, or a part of it, stands in msdb.
    /// </summary>
    [Serializable]
    public enum PolicyJobExistenceType
    {
        Exists,
        ExistsMismatch,
        NotExists,
        ExistsOtherPolicy,
    }

    /// <summary>
    /// The operations a policy runs.
    /// </summary>
    [Serializable]
    public enum PolicyOperationType
    {
        Backup = 1,
    }

    /// <summary>
    /// The parts of a policy's SQL Server Agent job.
    /// </summary>
    [Serializable]
    public enum PolicyJobDataType
    {
        Job,
        Step,
        Schedule,
    }

    /// <summary>
    /// A statistic of a database: the policy operation type above the low four bits, the backup type below.
    /// </summary>
    [Serializable]
    public enum DatabaseStatisticType
    {
    }

    /// <summary>
    /// Where a policy operation writes its archives. Disk and File are the same location.
    /// </summary>
    [Serializable]
    public enum PolicyLocationType
    {
        File = 0,
        Disk = File,
        DiskStriped = 1,
        Tsm = 2,
    }

    /// <summary>
    /// The account a policy operation runs as.
    /// </summary>
    [Serializable]
    public enum PolicyOperationCredentialType
    {
        ServiceAccount = 0,
        WindowsAccount = 1,
    }

    /// <summary>
    /// How far the creation of a policy's job has come.
    /// </summary>
    public enum JobCreationStatus
    {
        Working,
    }

    /// <summary>
    /// How often a schedule recurs.
    /// </summary>
    [Serializable]
    public enum SqlJobScheduleOccurrenceType
    {
        Daily = 0,
        Weekly = 1,
        Monthly = 2,
        OnDemand = 3,
    }

    /// <summary>
    /// The unit of a schedule's repeats within a day.
    /// </summary>
    [Serializable]
    public enum SqlJobScheduleDailyFrequencyTimeframe
    {
        Minutes = 0,
        Hours = 1,
        Days = 2,
    }

    /// <summary>
    /// Which week of the month a monthly schedule runs in; 2 to its value is SQL Server Agent's relative interval.
    /// </summary>
    [Serializable]
    public enum SqlJobScheduleMonthlyOccurrenceOrdinal
    {
        First = 0,
        Second = 1,
        Third = 2,
        Fourth = 3,
        Last = 4,
    }

    /// <summary>
    /// The day a monthly schedule runs on; one more than its value is SQL Server Agent's interval.
    /// </summary>
    [Serializable]
    public enum SqlJobScheduleMonthlyOccurrenceOrdinalType
    {
        Sunday = 0,
        Monday = 1,
        Tuesday = 2,
        Wednesday = 3,
        Thursday = 4,
        Friday = 5,
        Saturday = 6,
    }

    /// <summary>
    /// Days of the week, with SQL Server Agent's weekly bits.
    /// </summary>
    [Flags]
    [Serializable]
    public enum DayOfWeek
    {
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64,
    }

    /// <summary>
    /// Decides whether a database of a server is a system database.
    /// </summary>
    public delegate bool SystemDatabasePredicate(string serverName, string databaseName);

    /// <summary>
    /// What owns a policy's SQL Server Agent job and keeps its id.
    /// </summary>
    public interface IPolicyJobOwner
    {
        Guid JobGuid { get; set; }
    }
}
