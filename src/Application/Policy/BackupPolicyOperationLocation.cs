/*
 * Holds where one backup operation writes its files (location type, archive path, naming levels,
 * extension, cleanup rules, mirroring flags and a list of paths) and moves these settings to and
 * from SQL Server through stored procedures. Save writes the main row first and gets back a
 * location id, and that id keys the path rows written next. Load reads the main row and then, with
 * the loaded id, reads the path rows. Both methods handle paths only when mirroring is on or the
 * type is striped disk. Clone gives a separate copy under a new parent operation, and Equals
 * compares settings by value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service;
using System.Data.SqlClient;
using System.IO;


namespace Melretro.SQLsafe.Shared.Application.Policy
{
	public class BackupPolicyOperationLocation
	{
		#region Members

		/// <summary>
		/// Assigned only by Save (from the output parameter) and by Load. The path procedures need
		/// it. Clone does not copy it and Equals ignores it.
		/// </summary>
		private int locationId;
		private BackupPolicyOperation operation;

		private bool enableMirroring;
		private bool failOnMirrorError;
		private PolicyLocationType type;
		private string archiveLocation;
		/// <summary>
		/// The list reference never changes. Load replaces its contents and the Type setter trims
		/// it. It is saved or loaded only when mirroring is enabled or the type is DiskStriped.
		/// </summary>
		private readonly List<string> paths;
		private bool appendArchive;
		private bool createFolder;
		private string fileExtension;
		private bool removeOldFiles;
		private bool removeOldMirrors;
		private int deleteOldFilesScalar;
		private int deleteOldMirrorsScalar;
		private DeleteArchiveTimeframe deleteOldFilesTimeframe;
		private DeleteArchiveTimeframe deleteOldMirrorsTimeframe;
		private string highLevel;
		private string lowLevel;
		private string configurationFileLocation;
		private string managementClass;
		#endregion

		#region Properties

		public BackupPolicyOperation Operation
		{
			get { return operation; }
			set { operation = value; }
		}

		public bool EnableMirroring
		{
			get { return enableMirroring; }
			set { enableMirroring = value; }
		}

		public bool FailOnMirrorError
		{
			get { return failOnMirrorError; }
			set { failOnMirrorError = value; }
		}

		public PolicyLocationType Type
		{
			get { return type; }
			set
			{
				// A real type change keeps only the first two paths. For example, five striped
				// paths become two after switching to Disk. Setting the same type again leaves the
				// list untouched.
				if (type != value)
				{
					if (paths.Count > 2)
					{
						paths.RemoveRange(2, paths.Count - 2);
					}
				}

				type = value;
			}
		}

		/// <summary>
		/// Raises LocationChanged after the assignment but does not change Paths, even though the
		/// constructor seeds Paths from this value.
		/// </summary>
		public string ArchiveLocation
		{
			get { return archiveLocation; }
			set
			{
				archiveLocation = value;
				RaiseLocationChanged();
			}
		}

		/// <summary>
		/// Returns the live list, so callers add and remove entries directly and no LocationChanged
		/// event fires.
		/// </summary>
		public List<string> Paths
		{
			get { return paths; }
		}

		public bool AppendArchive
		{
			get { return appendArchive; }
			set { appendArchive = value; }
		}

		public bool CreateFolder
		{
			get { return createFolder; }
			set { createFolder = value; }
		}

		public string FileExtension
		{
			get { return fileExtension; }
			set { fileExtension = value; }
		}

		public bool RemoveOldFiles
		{
			get { return removeOldFiles; }
			set { removeOldFiles = value; }
		}

		public bool RemoveOldMirrors
		{
			get { return removeOldMirrors; }
			set { removeOldMirrors = value; }
		}

		public int DeleteOldFilesScalar
		{
			get { return deleteOldFilesScalar; }
			set { deleteOldFilesScalar = value; }
		}

		public int DeleteOldMirrorsScalar
		{
			get { return deleteOldMirrorsScalar; }
			set { deleteOldMirrorsScalar = value; }
		}

		public DeleteArchiveTimeframe DeleteOldFilesTimeframe
		{
			get { return deleteOldFilesTimeframe; }
			set { deleteOldFilesTimeframe = value; }
		}

		public DeleteArchiveTimeframe DeleteOldMirrorsTimeframe
		{
			get { return deleteOldMirrorsTimeframe; }
			set { deleteOldMirrorsTimeframe = value; }
		}

		/// <summary>
		/// Like ArchiveLocation and LowLevel, this setter raises LocationChanged. No other setter
		/// does.
		/// </summary>
		public string HighLevel
		{
			get { return highLevel; }
			set
			{
				highLevel = value;
				RaiseLocationChanged();
			}
		}

		public string LowLevel
		{
			get { return lowLevel; }
			set
			{
				lowLevel = value;
				RaiseLocationChanged();
			}
		}

		public string ConfigurationFileLocation
		{
			get { return configurationFileLocation; }
			set { configurationFileLocation = value; }
		}

		public string ManagementClass
		{
			get { return managementClass; }
			set { managementClass = value; }
		}
		#endregion

		/// <summary>
		/// Assigns fields directly, so building a default location raises no LocationChanged event.
		/// </summary>
		public BackupPolicyOperationLocation(BackupPolicyOperation operation)
		{
			this.operation = operation;

			type = PolicyLocationType.Disk;
			archiveLocation = Path.Combine("C:\\Backup", "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe");
			fileExtension = ".safe";

			deleteOldFilesScalar = 1;
			deleteOldFilesTimeframe = DeleteArchiveTimeframe.Weeks;
			deleteOldMirrorsScalar = 1;
			deleteOldMirrorsTimeframe = DeleteArchiveTimeframe.Weeks;

			highLevel = "\\%Instance%\\%Database%\\";
			lowLevel = "%instance%_%database%_%backuptype%_%timestamp%.safe";

			configurationFileLocation = @"c:\program files\tivoli\tsm\baclient\dsm.opt";
			managementClass = string.Empty;

			appendArchive = false;

			enableMirroring = false;
			failOnMirrorError = false;

			// Two copies of the default archive path go in, so Paths.Count starts at 2. That
			// matches the two entries the Type setter keeps.
			paths = new List<string>();
			paths.Add(archiveLocation);
			paths.Add(archiveLocation);
		}

		/// <summary>
		/// Copies every setting except the operation, which becomes newOperation, and locationId,
		/// which stays 0 until Save or Load sets it.
		/// </summary>
		private BackupPolicyOperationLocation(BackupPolicyOperationLocation original, BackupPolicyOperation newOperation)
		{
			operation = newOperation;

			appendArchive = original.appendArchive;
			archiveLocation = original.archiveLocation;
			configurationFileLocation = original.configurationFileLocation;
			managementClass = original.managementClass;
			createFolder = original.createFolder;
			deleteOldFilesScalar = original.deleteOldFilesScalar;
			deleteOldFilesTimeframe = original.deleteOldFilesTimeframe;
			deleteOldMirrorsScalar = original.deleteOldMirrorsScalar;
			deleteOldMirrorsTimeframe = original.deleteOldMirrorsTimeframe;
			fileExtension = original.fileExtension;
			highLevel = original.highLevel;
			lowLevel = original.lowLevel;
			removeOldFiles = original.removeOldFiles;
			removeOldMirrors = original.removeOldMirrors;
			type = original.type;
			enableMirroring = original.enableMirroring;
			failOnMirrorError = original.failOnMirrorError;

			// A new list, so adding or removing paths on the copy leaves the original's list
			// unchanged.
			paths = new List<string>(original.paths);
		}

		internal void Save(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
		{
			// Values are set by index below, so each index must match the position of its Add
			// call. Inserting a parameter in the middle shifts every later index.
			List<SqlParameter> param = new List<SqlParameter>();
			param.Add(new SqlParameter("@policy_id", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@operation_id", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@location_type", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@archive_location", (DbType)DbType.String));
			param.Add(new SqlParameter("@create_folder", (DbType)DbType.Boolean));
			param.Add(new SqlParameter("@append_archive", (DbType)DbType.Boolean));
			param.Add(new SqlParameter("@file_extension", (DbType)DbType.String));
			param.Add(new SqlParameter("@delete_old_files", (DbType)DbType.Boolean));
			param.Add(new SqlParameter("@delete_old_files_scalar", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@delete_old_files_timeframe", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@high_level", (DbType)DbType.String));
			param.Add(new SqlParameter("@low_level", (DbType)DbType.String));
			param.Add(new SqlParameter("@configuration_file_location", (DbType)DbType.String));
			param.Add(new SqlParameter("@management_class", (DbType)DbType.String));
			param.Add(new SqlParameter("@enableMirrors", (DbType)DbType.Boolean));
			param.Add(new SqlParameter("@ignoreMirrorFailures", (DbType)DbType.Boolean));
			param.Add(new SqlParameter("@delete_old_mirrors", (DbType)DbType.Boolean));
			param.Add(new SqlParameter("@delete_old_mirrors_scalar", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@delete_old_mirrors_timeframe", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@location_id", (DbType)DbType.Int32));

			param[0].Value = policyId;
			param[1].Value = operationId;
			param[2].Value = (int)Type;
			param[3].Value = archiveLocation;
			param[4].Value = createFolder;
			param[5].Value = appendArchive;
			param[6].Value = fileExtension;
			param[7].Value = removeOldFiles;
			param[8].Value = deleteOldFilesScalar;
			param[9].Value = (int)deleteOldFilesTimeframe;
			param[10].Value = highLevel;
			param[11].Value = lowLevel;
			param[12].Value = configurationFileLocation;
			param[13].Value = managementClass;
			param[14].Value = enableMirroring;
			param[15].Value = failOnMirrorError;
			param[16].Value = removeOldMirrors;
			param[17].Value = deleteOldMirrorsScalar;
			param[18].Value = (int)deleteOldMirrorsTimeframe;
			// Starts at 0 and is marked Output. The procedure fills in the new or existing
			// location id, which is read right after the call.
			param[19].Value = 0;
			param[19].Direction = ParameterDirection.Output;

			// The returned result is disposed at once. Only the output parameter is used from this
			// call.
			using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperationLocation", param.ToArray()))
			{
				locationId = (int)param[19].Value;
			}

			// When mirroring is off and the type is not DiskStriped, no path rows are written,
			// whatever Paths holds.
			if (enableMirroring || type == PolicyLocationType.DiskStriped)
			{
				param.Clear();
				param.Add(new SqlParameter("@policy_id", (DbType)DbType.Int32));
				param.Add(new SqlParameter("@operation_id", (DbType)DbType.Int32));
				param.Add(new SqlParameter("@location_id", (DbType)DbType.Int32));
				param.Add(new SqlParameter("@path", (DbType)DbType.String));

				param[0].Value = policyId;
				param[1].Value = operationId;
				param[2].Value = locationId;

				// Makes one procedure call per path and reuses the same parameter objects,
				// changing only @path. Three paths, for example, mean three calls that all share
				// the location id.
				for (int i = 0; i < paths.Count; i++)
				{
					param[3].Value = paths[i];
					using (SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperationLocationPath", param.ToArray())) { }
				}
			}
		}

		#region Load
		/// <summary>
		/// Loads the backup policy operation location
		/// </summary>
		/// <param name="connection">SQL connection.</param>
		/// <param name="transaction">SQL transaction.</param>
		/// <param name="operationId">BackupPolicyOperation id.</param>
		/// <param name="policyId">Backup policy id.</param>
		public void Load(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
		{
			List<SqlParameter> param = new List<SqlParameter>();
			param.Add(new SqlParameter("@policy_id", (DbType)DbType.Int32));
			param.Add(new SqlParameter("@operation_id", (DbType)DbType.Int32));

			param[0].Value = policyId;
			param[1].Value = operationId;

			using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperationLocation", param.ToArray()))
			{
				// Throws before any field is assigned, so an empty result leaves this object's
				// settings unchanged. The failure is logged first.
				if (table == null || table.Rows.Count == 0)
				{
					Logger.Error("Failed to load location for policy id = " + policyId + ", operation id = " + operationId);
					throw new ApplicationException("Failed to load location for policy id = " + policyId + ", operation id = " + operationId);
				}

				// Only the first row is read. Each value goes through ToString, so a DBNull column
				// becomes an empty string, which Convert.ToInt32 or Convert.ToBoolean rejects with
				// a FormatException.
				locationId = Convert.ToInt32(table.Rows[0]["location_id"]);
				type = (PolicyLocationType)Convert.ToInt32(table.Rows[0]["location_type"].ToString());
				archiveLocation = table.Rows[0]["archive_location"].ToString();
				createFolder = Convert.ToBoolean(table.Rows[0]["create_folder"].ToString());
				appendArchive = Convert.ToBoolean(table.Rows[0]["append_archive"].ToString());
				fileExtension = table.Rows[0]["file_extension"].ToString();
				removeOldFiles = Convert.ToBoolean(table.Rows[0]["delete_old_files"].ToString());
				deleteOldFilesScalar = Convert.ToInt32(table.Rows[0]["delete_old_files_scalar"].ToString());
				deleteOldFilesTimeframe = (DeleteArchiveTimeframe)Convert.ToInt32(table.Rows[0]["delete_old_files_timeframe"].ToString());
				highLevel = table.Rows[0]["high_level"].ToString();
				lowLevel = table.Rows[0]["low_level"].ToString();
				configurationFileLocation = table.Rows[0]["configuration_file_location"].ToString();
				managementClass = table.Rows[0]["management_class"].ToString();
				enableMirroring = Convert.ToBoolean(table.Rows[0]["enable_mirrors"].ToString());
				failOnMirrorError = Convert.ToBoolean(table.Rows[0]["ignore_mirror_failures"].ToString());
				removeOldMirrors = Convert.ToBoolean(table.Rows[0]["delete_old_mirrors"].ToString());
				deleteOldMirrorsScalar = Convert.ToInt32(table.Rows[0]["delete_old_mirrors_scalar"].ToString());
				deleteOldMirrorsTimeframe = (DeleteArchiveTimeframe)Convert.ToInt32(table.Rows[0]["delete_old_mirrors_timeframe"].ToString());
			}

			// Decided on the values just loaded, so a stored location with mirroring off keeps
			// whatever Paths already held.
			if (enableMirroring || type == PolicyLocationType.DiskStriped)
			{
				// Reuses the list holding policy and operation ids and appends the location id as
				// the third parameter.
				param.Add(new SqlParameter("@location_id", (DbType)DbType.Int32));
				param[2].Value = locationId;

				using (DataTable table = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperationLocationPaths", param.ToArray()))
				{
					// A mirrored or striped location with no stored paths is treated as a load
					// failure.
					if (table == null || table.Rows.Count == 0)
					{
						Logger.Error("Failed to load location paths for policy id = " + policyId + ", operation id = " + operationId + ", location id = " + locationId);
						throw new ApplicationException("Failed to load location paths for policy id = " + policyId + ", operation id = " + operationId + ", location id = " + locationId);
					}

					// Cleared only after rows are confirmed, so a failed path query leaves the
					// previous paths in place.
					paths.Clear();
					for (int i = 0; i < table.Rows.Count; i++)
					{
						paths.Add(table.Rows[i]["path"].ToString());
					}
				}
			}
		}
		#endregion

		/// <summary>
		/// Handlers get a null sender, so they cannot tell from the sender which location changed.
		/// </summary>
		public void RaiseLocationChanged()
		{
			if (LocationChanged != null)
			{
				LocationChanged(null, EventArgs.Empty);
			}
		}

		public event EventHandler LocationChanged;

		/// <summary>
		/// Delegates to the private copy constructor. The result belongs to parent and has its own
		/// Paths list.
		/// </summary>
		public BackupPolicyOperationLocation Clone(BackupPolicyOperation parent)
		{
			return new BackupPolicyOperationLocation(this, parent);
		}

		/// <summary>
		/// Compares every setting and the paths as an unordered collection. It ignores locationId
		/// and the parent operation.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || !(obj is BackupPolicyOperationLocation))
			{
				return false;
			}
			BackupPolicyOperationLocation location = obj as BackupPolicyOperationLocation;

			// Check paths
			if (paths.Count != location.Paths.Count)
			{
				return false;
			}
			// Counts each path's occurrences in both lists. With equal lengths this means the same
			// paths with the same repeats in any order. For example, [A, B] and [B, A] match, but
			// [A, A, B] and [A, B, B] do not, because A occurs 2 times against 1.
			if (!paths.TrueForAll(delegate(string path)
			{
				return paths.FindAll(delegate(string p) { return p == path; }).Count == location.Paths.FindAll(delegate(string p) { return p == path; }).Count;
			}))
			{
				return false;
			}

			// compare everything else
			return appendArchive == location.AppendArchive &&
				archiveLocation == location.ArchiveLocation &&
				configurationFileLocation == location.ConfigurationFileLocation &&
				createFolder == location.CreateFolder &&
				deleteOldFilesScalar == location.DeleteOldFilesScalar &&
				deleteOldFilesTimeframe == location.DeleteOldFilesTimeframe &&
				deleteOldMirrorsScalar == location.DeleteOldMirrorsScalar &&
				deleteOldMirrorsTimeframe == location.DeleteOldMirrorsTimeframe &&
				fileExtension == location.FileExtension &&
				highLevel == location.HighLevel &&
				lowLevel == location.LowLevel &&
				managementClass == location.managementClass &&
				removeOldFiles == location.RemoveOldFiles &&
				removeOldMirrors == location.RemoveOldMirrors &&
				type == location.Type &&
				enableMirroring == location.enableMirroring &&
				failOnMirrorError == location.failOnMirrorError;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

	}
}
