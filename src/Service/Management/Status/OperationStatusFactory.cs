/*
 * Turns an EngineOperationConfig into the status object for a requested OperationStatusType:
 * queued, started, updated, progressing, ended, and several special reports. Create checks its
 * input and switches on the type. Queue and Start both fill their objects through
 * GenerateStartOperationStatus, which copies server, instance, database, file and operation
 * details. The other types set only the few fields they carry. Times are converted to UTC and
 * paired with the local UTC offset in hours, and physical memory is read once into a static field
 * that is reused for every start status.
 */
using System.Collections.Generic;
using System;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    public static class OperationStatusFactory
    {
        /// <summary>
        /// This is read once, when the class is first used, so later changes to the machine's
        /// memory are not picked up. A failure here surfaces as a TypeInitializationException on
        /// the first call.
        /// </summary>
        private static long memoryAmount = (long)SystemMetrics.Current.OperatingSystem.MemPhysicalTotal;
        /// <summary>
        /// A null engineConfig throws SQLsafeException, as does an unhandled status type. Every
        /// type except InstanceDatabaseList and CancelIncomplete reads from engineConfig or its
        /// OperationConfig.
        /// </summary>
        public static OperationStatus Create(OperationStatusType statusType, EngineOperationConfig engineConfig)
        {
            //bail if engineConfig is null
            if (engineConfig == null)
            {
                throw new SQLsafeException("Null object was passed to method.");
            }

            //convenience variable
            OperationConfig operationConfig = engineConfig.OperationConfig;

            //construct the appropriate status object
            switch (statusType)
            {
                case OperationStatusType.Queue:
                    {
                        // QueueOperationStatus is passed where a StartOperationStatus is expected,
                        // so it carries all the start fields. GenerateStartOperationStatus leaves
                        // its file, stripe, mirror and script details empty.
                        var newStatusObject = new QueueOperationStatus();
                        GenerateStartOperationStatus(newStatusObject, engineConfig);

                        // QueuedTime is taken from the clock when this object is built.
                        newStatusObject.QueuedTime = DateTime.UtcNow;
                        return newStatusObject;
                    }
                case OperationStatusType.Start:
                    {
                        var newStatusObject = new StartOperationStatus();
                        GenerateStartOperationStatus(newStatusObject, engineConfig);

                        // StartTime is taken from engineConfig and converted to UTC, unlike
                        // QueuedTime.
                        newStatusObject.StartTime = engineConfig.StartTime.ToUniversalTime();
                        return newStatusObject;
                    }
                case OperationStatusType.Update:
                    {
                        // An update carries backup set identifiers, sizes, thread count and
                        // database files, but none of the server or instance details of a start
                        // status. Unlike the start path, it adds files even for file backups.
                        var newStatusObject = new UpdateOperationStatus();

                        //standard bits
                        newStatusObject.BackupSetGuid = engineConfig.BackupSetGuid;
                        newStatusObject.BackupSetIndex = engineConfig.BackupSetIndex;
                        newStatusObject.DatabaseSize = engineConfig.DatabaseSizeKB;
                        newStatusObject.BackupSize = engineConfig.BackupSizeKB;
                        // Worker threads are reported when positive, otherwise virtual devices
                        // are: 0 workers and 4 devices gives 4.
                        newStatusObject.ThreadCount = engineConfig.NumberOfWorkerThreads > 0 ? engineConfig.NumberOfWorkerThreads : engineConfig.NumberOfVirtualDevices;

                        // Bug Fix: SQLsafe 2005-backups updating start information
                        newStatusObject.OperationGuid = engineConfig.OperationGuid;

                        // Bug Fix: SQLsafe 2005-file group backups always display as 0 kb
                        newStatusObject.DatabaseFiles.AddRange(operationConfig.DatabaseFiles);
                        return newStatusObject;
                    }
                case OperationStatusType.Progress:
                case OperationStatusType.Progress2:
                    // Both progress types build the same object using the service's reporting
                    // interval. Only the status code tells them apart: Progress2 or Info.
                    return new ProgressOperationStatus(engineConfig.ServiceConfig.ProgressStatusInterval)
                    {
                        StatusCode = statusType == OperationStatusType.Progress2 ? OperationStatusCode.Progress2 : OperationStatusCode.Info,
                        OperationGuid = engineConfig.OperationGuid
                    };
                case OperationStatusType.End:
                    // SuppressPolicyUpdate follows IsDependentOperation, and ResultText starts
                    // empty.
                    return new EndOperationStatus()
                    {
                        ServerName = engineConfig.BackupServerCanonical,
                        InstanceName = engineConfig.SqlServerInstanceNameCanonical,
                        DatabaseName = operationConfig.DatabaseName,
                        BackupType = operationConfig.BackupType,
                        OperationType = operationConfig.OperationType,
                        UtcOffset = TimeHelper.GetUtcOffsetHours(),
                        OperationGuid = engineConfig.OperationGuid,
                        StartTime = engineConfig.StartTime.ToUniversalTime(),
                        EndTime = engineConfig.EndTime.ToUniversalTime(),
                        PolicyGuid = operationConfig.PolicyGuid,
                        SuppressPolicyUpdate = engineConfig.IsDependentOperation,
                        ResultText = String.Empty,
                    };
                case OperationStatusType.DeleteBackupArchives:
                    {
                        // The backup rule retention enforcement was updated to delete backup archives in intelligent batches.
                        // To accomplish this, a dictionary of all the archives deleted is now returned by the policy enforcer.

                        //generate special object to hold deleted backup archives
                        if (operationConfig.OperationType != OperationType.Backup)
                        {
                            // Only backup operations are accepted, because the loop below casts
                            // the config to BackupOperationConfig to read its deleted archives.
                            throw new SQLsafeException("Cannot create DeleteBackupArchiveStatus from non-backup operation!");
                        }

                        var newStatusObject = new DeleteBackupArchivesStatus();                        
                        // Entries are added one at a time into the status object's own collection
                        // rather than handing over the config's collection.
                        foreach (KeyValuePair<string, DateTime> value in ((BackupOperationConfig)operationConfig).DeletedArchives)
                        {
                            newStatusObject.DeletedArchives.Add(value.Key, value.Value);
                        }

                        return newStatusObject;
                    }
                case OperationStatusType.BackupHistory:
                    return new BackupHistoryStatus()
                    {
                        BackupSetGuid = engineConfig.BackupSetGuid
                    };
                case OperationStatusType.InstanceDatabaseList:
                    // Built only from the local machine name and UTC offset. engineConfig is still
                    // required to be non-null by the check above.
                    return new InstanceDatabaseListStatus(
                        Environment.MachineName,
                        SystemMetrics.Current.GetUtcOffset());
                case OperationStatusType.SimpleProgress:
                    return new SimpleProgressOperationStatus(engineConfig.OperationGuid);
                case OperationStatusType.CancelIncomplete:
                    // Reports an operation whose result could not be determined because the backup
                    // service shut down, using a fixed message.
                    return new CancelIncompleteStatus(
                        Environment.MachineName,
                        "The SQLsafe Backup Service has shutdown since this operation was started.  SQLsafe could not determine the result of the operation, so it has been marked cancelled.");

                default:
                    throw new SQLsafeException("Invalid backup status type");

            }

        }

        /// <summary>
        /// Helper method for generating the base start status object
        /// </summary>
        /// <param name="startStatusObject">The object to set the values on</param>
        /// <param name="engineConfig">The config object to get the values from</param>
        private static void GenerateStartOperationStatus(StartOperationStatus startStatusObject, EngineOperationConfig engineConfig)
        {
            // Fills a start or queued status in place. OS, CPU count and memory describe the local
            // machine, instance and database state are fixed at online, and instance version and
            // owner are fixed at empty.
            OperationConfig config = engineConfig.OperationConfig;
            // standard bits
            startStatusObject.ServerName = engineConfig.BackupServerCanonical;
            startStatusObject.ServerOS = Environment.OSVersion.ToString();
            startStatusObject.ServerNumCPUs = Environment.ProcessorCount;
            startStatusObject.ServerMemoryAmount = memoryAmount;
            startStatusObject.InstanceName = engineConfig.SqlServerInstanceNameCanonical;
            startStatusObject.InstanceSecurityMode = config.SecurityModel;

            startStatusObject.InstanceState = State.online;
            startStatusObject.InstanceVersion = String.Empty;
            startStatusObject.DatabaseName = config.DatabaseName;
            startStatusObject.DatabaseSize = engineConfig.DatabaseSizeKB;
            startStatusObject.IsDistributionDatabase = engineConfig.IsDistributionDatabase;
            startStatusObject.BackupSize = engineConfig.BackupSizeKB;
            startStatusObject.BackupVersion = 112; //fixed at SQLsafe 1.1.2            
            startStatusObject.ThreadCount = engineConfig.NumberOfWorkerThreads > 0 ? engineConfig.NumberOfWorkerThreads : engineConfig.NumberOfVirtualDevices;
            startStatusObject.DatabaseOwner = string.Empty;
            startStatusObject.DatabaseState = State.online;

            // File backups list no database files here. Every other backup type copies them all.
            if (config.BackupType != BackupType.File)
            {
                startStatusObject.DatabaseFiles.AddRange(config.DatabaseFiles);
            }
            // Queued operations get no backup filename and skip every file, stripe, mirror and
            // script detail in the else branch.
            if (startStatusObject is QueueOperationStatus)
            {
                startStatusObject.BackupFilename = null;
            }
            else
            {
                // Only File and Tape storage set a filename. Other storage types leave
                // BackupFilename as the new object had it.
                if (config.StorageType == StorageDevice.File)
                {
                    startStatusObject.BackupFilename = config.BackupFilename;
                }
                else
                {
                    if (config.StorageType == StorageDevice.Tape)
                    {
                        // Joins the TSM high-level and low-level options with a backslash, so HL
                        // and LL give HL\LL. Each option must hold a string, or the cast throws.
                        startStatusObject.BackupFilename = (string)config.StorageConfigOptions[TSMOption.HighLevel] + "\\" + (string)config.StorageConfigOptions[TSMOption.LowLevel];
                    }
                }
                foreach (string backupFile in config.StripedBackupFiles)
                {
                    startStatusObject.StripedBackupFiles.Add(backupFile);
                }

                if (config is InstantRestoreOperationConfig)
                {

                    // This loop may look strange with the additional for loop below
                    // however, there will ONLY ever be (1) entry in the list below.
                    // The next version of SQL Server may support RESTORE APPEND, which
                    // means we need to be able to view multiple media sets in the history
                    // to determine which are still needed on tape, etc.
                    foreach (IMediaSetInfo mediaSet in ((InstantRestoreOperationConfig)config).AdditionalMediaSets)
                    {
                        //InstantRestore uses the additional media sets as an internal structure to build the CLI script, so
                        //we need to retain the files for the restore script generation.  But this shouldn't be a job status...
                        startStatusObject.StripedBackupFiles.Add(mediaSet.BackupFilename);
                        // Each media set adds its main file followed by its own stripes, after the
                        // operation's striped files.
                        foreach (string backupFile in mediaSet.StripedBackupFiles)
                        {
                            startStatusObject.StripedBackupFiles.Add(backupFile);
                        }
                    }
                }

                if (config is BackupOperationConfig)
                {
                    // Mirror targets are read only from backup configs.
                    startStatusObject.MirroredBackupFiles.AddRange(((BackupOperationConfig)config).MirrorBackupFiles);
                }


                // The CLI script may contain passwords, so it is never written to the log.
                if (!String.IsNullOrEmpty(engineConfig.CliScript))
                {
                    // A null or empty script leaves Script unset. Otherwise, surrounding
                    // whitespace is trimmed.
                    startStatusObject.Script = engineConfig.CliScript.Trim();
                }

            }
            // The fields from here on are set for queued and started statuses alike.
            startStatusObject.BackupSetGuid = engineConfig.BackupSetGuid;
            startStatusObject.BackupType = config.BackupType;
            // Set name and description are empty for anything other than a backup config.
            startStatusObject.BackupSetName = config is BackupOperationConfig ? ((BackupOperationConfig)config).BackupSetName : string.Empty;
            startStatusObject.BackupSetDescription = config is BackupOperationConfig ? ((BackupOperationConfig)config).BackupSetDescription : string.Empty;
            startStatusObject.BackupSetIndex = engineConfig.BackupSetIndex; // always 0 before start - only known by receiver
            startStatusObject.OperationGuid = engineConfig.OperationGuid;
            startStatusObject.CompressionLevelUsed = engineConfig.CompressionLevel;
            startStatusObject.EncryptionTypeUsed = engineConfig.EncryptionType;
            startStatusObject.Storage = config.StorageType;
            startStatusObject.StorageOptions = config.StorageConfigOptionsString;
            startStatusObject.OperationType = config.OperationType;
            startStatusObject.OperationUsername = engineConfig.OperationUsername;
            startStatusObject.OperationConfig = engineConfig.OperationConfig;
            // Records the local UTC offset in hours alongside the UTC times.
            startStatusObject.UtcOffset = TimeHelper.GetUtcOffsetHours();
            startStatusObject.CrossbladeEnabled = config.CrossBladeEnabled;
            startStatusObject.PolicyGuid = config.PolicyGuid;
            // Uses the same dependent-operation flag as the End status.
            startStatusObject.SuppressPolicyUpdate = engineConfig.IsDependentOperation;
            startStatusObject.RetrySettings = config.IoRetrySettings;
            startStatusObject.IncludeLogins = config.IncludeLogins;
            startStatusObject.BackupChecksum = config.SqlChecksum;
        }


    }
}
