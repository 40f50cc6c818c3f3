/*
 * Holds one database's last backup status, last success and failure times and a UTC offset as
 * read-only fields set once.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public class DatabaseBackupInfo2
    {
        public readonly Int32 DatabaseId;
        public readonly OperationStatusCode LastStatus;
        public readonly DateTime LastSuccess;
        public readonly DateTime LastFailure;
        public readonly Int32 UtcOffset;

        /// <summary>
        /// Private, so only code inside this class can create instances.
        /// </summary>
        private DatabaseBackupInfo2(Int32 databaseId, OperationStatusCode lastStatus, DateTime lastSuccess, DateTime lastFailure, Int32 utcOffset)
        {
            DatabaseId = databaseId;
            LastStatus = lastStatus;
            LastSuccess = lastSuccess;
            LastFailure = lastFailure;
            UtcOffset = utcOffset;
        }

    }
}
