/*
 * Holds one database's most recent successful and failed full, differential and log backup times,
 * the last log restore details and backup file names, and an hour offset from UTC. Two lookups
 * choose a success or failure time by backup type, and a formatter shifts a time by the offset and
 * labels it.
 */
using System;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	public class DatabaseBackupInfo
	{
		private int databaseId;
		private DateTime lastFullBackup;
		private string lastFullBackupFilename;
		private DateTime lastDiffBackup;
		private DateTime lastLogBackup;
		private string lastLogBackupFilename;
		private DateTime lastFullFailure;
		private DateTime lastDiffFailure;
		private DateTime lastLogFailure;
		/// <summary>
		/// Whole hours. GetNonLocalTimeString adds this value with AddHours and prints it as the
		/// GMT label.
		/// </summary>
		private int utcOffset;
		private DateTime lastLogRestore;
		private DateTime lastLogRestoreOperation;
		private string lastLogRestoreFilename;
		private DateTime lastRestoreFailure;

		public int DatabaseId
		{
			get { return databaseId; }
			set { databaseId = value; }
		}

		public DateTime LastFullBackup
		{
			get { return lastFullBackup; }
			set { lastFullBackup = value; }
		}

		/// <summary>
		/// A null value is stored as an empty string, but the field stays null until the setter is
		/// first called.
		/// </summary>
		public string LastFullBackupFilename
		{
			get { return lastFullBackupFilename; }
			set { lastFullBackupFilename = value == null ? string.Empty : value; }
		}

		public DateTime LastDiffBackup
		{
			get { return lastDiffBackup; }
			set { lastDiffBackup = value; }
		}

		public DateTime LastLogBackup
		{
			get { return lastLogBackup; }
			set { lastLogBackup = value; }
		}

		public string LastLogBackupFilename
		{
			get { return lastLogBackupFilename; }
			set { lastLogBackupFilename = value == null ? string.Empty : value; }
		}

		public DateTime LastFullFailure
		{
			get { return lastFullFailure; }
			set { lastFullFailure = value; }
		}

		public DateTime LastDiffFailure
		{
			get { return lastDiffFailure; }
			set { lastDiffFailure = value; }
		}

		public DateTime LastLogFailure
		{
			get { return lastLogFailure; }
			set { lastLogFailure = value; }
		}

		public int UtcOffset
		{
			get { return utcOffset; }
			set { utcOffset = value; }
		}

		public DateTime LastLogRestore
		{
			get { return lastLogRestore; }
			set { lastLogRestore = value; }
		}

		public DateTime LastLogRestoreOperation
		{
			get { return lastLogRestoreOperation; }
			set { lastLogRestoreOperation = value; }
		}

		public string LastLogRestoreFilename
		{
			get { return lastLogRestoreFilename; }
			set { lastLogRestoreFilename = value == null ? string.Empty : value; }
		}

		public DateTime LastRestoreFailure
		{
			get { return lastRestoreFailure; }
			set { lastRestoreFailure = value; }
		}

		/// <summary>
		/// Handles only Full, Differential and Log and throws for any other type. A time that was
		/// never set returns DateTime.MinValue.
		/// </summary>
		public DateTime GetFailedBackupTime(BackupType backupType)
		{
			switch (backupType)
			{
				case BackupType.Full:
					return LastFullFailure;

				case BackupType.Differential:
					return LastDiffFailure;

				case BackupType.Log:
					return LastLogFailure;

				default:
					throw new InvalidOperationException(string.Format("Backup {0} type unknown", backupType));
			}
		}


		public DateTime GetSuccessBackupTime(BackupType backupType)
		{
			switch (backupType)
			{
				case BackupType.Full:
					return LastFullBackup;

				case BackupType.Differential:
					return LastDiffBackup;

				case BackupType.Log:
					return LastLogBackup;

				default:
					throw new InvalidOperationException(string.Format("Backup {0} type unknown", backupType));
			}
		}

		/// <summary>
		/// The three format sections cover positive, negative and zero offsets. For example, 10:00
		/// with offset -5 prints 05:00 followed by "(GMT-5)", offset 3 gives "(GMT+3)" and offset 0
		/// gives "(GMT)". The date uses the current culture's default format.
		/// </summary>
		public string GetNonLocalTimeString(DateTime time)
		{
			return string.Format("{0} ({1:'GMT+'0;'GMT-'0;GMT})", time.AddHours(utcOffset), utcOffset);
		}
	}
}
