/*
 * Holds one SQL Server instance's part of a backup policy: its server and instance names,
 * credentials, edit state, backup mode and a name-sorted list of PolicyDatabaseInfo entries with
 * their memberships. The backup mode drives membership: IsBackupMatch decides whether a database
 * fits the mode by asking that database whether it is a system database, and changing BackupMode
 * rewrites every membership through UpdateDatabaseMemberships. AddDatabase and UpdateDatabases
 * look an entry up by name and UpdateDatabase by ID; each updates a found entry in place and
 * otherwise adds one and re-sorts the list, while Databases hands out a read-only view. Clone and
 * SyncWith copy database entries into fresh objects, so the two instances share no
 * PolicyDatabaseInfo.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    [Serializable]
    public class PolicyInstanceInfo
    {
        #region Private members

        private int id;
        private bool licenseRequired = true;
        private PolicyEditState editState;
        private SqlServerAuthToken authToken;
        private DatabaseBackupMode backupMode;
        private readonly string instanceName;
        private readonly string serverName;
        private readonly List<PolicyDatabaseInfo> databases;
        private bool isCaseSensitive;

        #region IComparer<string> implementation for sortable entities

        private static readonly IComparer<string> nameComparer = StringComparer.CurrentCulture;

        /// <summary>
        /// Orders databases by name using the current culture's rules, with a null first argument
        /// sorting before the other. List.Sort runs it after every insert, so Databases and
        /// GetDatabaseNames return names in this order.
        /// </summary>
        private static readonly Comparison<PolicyDatabaseInfo> compareDatabase = (first, second) =>
            first == null ? -1 : second == null ? 1 : nameComparer.Compare(first.Name, second.Name);

        #endregion


        #endregion

        #region Constructor

        public PolicyInstanceInfo(string sqlservername, DatabaseBackupMode backupMode)
        {
            // A null or empty name throws ApplicationException before any field is set.
            if (string.IsNullOrEmpty(sqlservername))
                throw new ApplicationException("PolicyWizardModelInstanceInfo: sqlservername cannot be null or empty!");

            // Splits on backslashes: "SRV\INST" gives server "SRV" and instance "INST", while
            // "SRV" alone leaves the instance empty. Only the first two parts are used.
            string[] namesParts = sqlservername.Split(new[] { '\\' });
            instanceName = namesParts.Length > 1 ? namesParts[1] : string.Empty;
            //strip off the instance name if any, this will leave the server name, or FQDN
            serverName = namesParts[0];
            databases = new List<PolicyDatabaseInfo>();
            this.backupMode = backupMode;
            editState = PolicyEditState.Create;
            // New instances start in Create state with the default integrated credentials.
            authToken = SqlServerAuthToken.DefaultIntegrated;
        }


        public PolicyInstanceInfo(string serverName, string instanceName, DatabaseBackupMode backupMode)
        {
            if (string.IsNullOrEmpty(serverName))
                throw new ApplicationException("PolicyWizardModelInstanceInfo: serverName cannot be null or empty!");

            // A null instance name is stored as empty, so SqlServerName treats it as a default
            // instance.
            this.instanceName = instanceName != null ? instanceName : string.Empty;
            this.serverName = serverName;
            databases = new List<PolicyDatabaseInfo>();
            this.backupMode = backupMode;
            editState = PolicyEditState.Create;
            authToken = SqlServerAuthToken.DefaultIntegrated;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Used to prevent some edit processes from crashing during deserialize/reserialize steps
        /// </summary>
        public bool LicenseRequired
        {
            get { return licenseRequired; }
            set { licenseRequired = value; }
        }

        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        public PolicyEditState EditState
        {
            get { return editState; }
            set { editState = value; }
        }

        public SqlServerAuthToken AuthToken
        {
            get { return authToken; }
            set { authToken = value; }
        }

        public DatabaseBackupMode BackupMode
        {
            get { return backupMode; }
            set
            {
                // Setting the same mode again returns early. A different mode rewrites every
                // database's membership, replacing any memberships chosen per database.
                if (value == backupMode)
                    return;

                backupMode = value;
                UpdateDatabaseMemberships();
            }
        }

        public string InstanceName
        {
            get { return instanceName; }
        }

        public string ServerName
        {
            get { return serverName; }
        }

        public string SqlServerName
        {
            // Rebuilds the "server\instance" form; for a default instance (empty name) it is just
            // the server name. This is the name handed to the system database check.
            get { return serverName + (string.IsNullOrEmpty(instanceName) ? string.Empty : "\\" + instanceName); }
        }

        public IList<PolicyDatabaseInfo> Databases
        {
            // AsReadOnly wraps the live list, so callers see later additions but must use the add
            // and update methods to change it; the PolicyDatabaseInfo objects inside remain
            // mutable.
            get { return databases.AsReadOnly(); }
        }

        public bool IsCaseSensitive
        {
            get { return isCaseSensitive; }
            set { isCaseSensitive = value; }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Retrieves a list of the databasenames that match the given membership type
        /// </summary>
        /// <param name="membership">The membership type</param>
        /// <returns>Database names (never null)</returns>
        public List<string> GetDatabaseNames(PolicyMembershipType membership)
        {
            var list = new List<string>();
            for (int i = 0; i < databases.Count; i++)
            {
                // A name is returned only if its membership matches and it fits the current backup
                // mode, so in User mode a system database marked Included is left out.
                if (databases[i].PolicyMembership == membership && IsBackupMatch(databases[i]))
                    list.Add(databases[i].Name);
            }
            return list;
        }

        /// <summary>
        /// Retrieves a comma separated string of databasenames that match the given membership type
        /// </summary>
        /// <param name="membership">The membership type</param>
        /// <returns>Database names (empty string if none found)</returns>
        public string GetDatabaseNamesString(PolicyMembershipType membership)
        {
            // Each name is appended with a trailing ", " and the last two characters are cut:
            // names a and b build "a, b, " (length 6), returned as "a, b".
            var sb = new StringBuilder();
            //add all the given databasenames
            GetDatabaseNames(membership).ForEach(name => sb.Append(name).Append(", "));
            //if nothing in the sb return string.empty
            if (sb.Length == 0)
                return string.Empty;
            //otherwise return the stringbuilder w/ the last ", " removed
            return sb.ToString().Substring(0, sb.Length - 2);
        }

        public void AddDatabase(PolicyDatabaseInfo databaseInfo)
        {
            // Lookup is by exact, case-sensitive name. An existing entry keeps its object and only
            // takes the new ID and membership; the passed object is stored only when the name is
            // new, after which the list is re-sorted.
            var dbOld = databases.Find(a => a.Name == databaseInfo.Name);
            if (dbOld == null)
            {
                databases.Add(databaseInfo);
                databases.Sort(compareDatabase);
            }
            else
            {
                dbOld.ID = databaseInfo.ID;
                dbOld.PolicyMembership = databaseInfo.PolicyMembership;
            }
        }

        public void UpdateDatabase(int dbid, PolicyMembershipType membership)
        {
            // With an empty name only an existing ID is updated; an unknown ID is ignored.
            UpdateDatabase(dbid, string.Empty, membership);
        }

        public void UpdateDatabase(int dbId, string name, PolicyMembershipType membership)
        {
            // Entries created without an ID hold -1, so a dbId of -1 matches the first such entry
            // in sorted order. A new entry is created only when the ID is unknown and a name is
            // given.
            var dbOld = databases.Find(a => a.ID == dbId);
            if (dbOld != null)
            {
                dbOld.PolicyMembership = membership;
            }
            else if (!string.IsNullOrEmpty(name))
            {
                var dbNew = new PolicyDatabaseInfo(name, membership);
                dbNew.ID = dbId;
                databases.Add(dbNew);
                databases.Sort(compareDatabase);
            }
        }

        public void UpdateDatabases(IEnumerable<string> names, PolicyMembershipType membership)
        {
            foreach (string name in names)
            {
                var dbOld = databases.Find(a => a.Name == name);
                if (dbOld == null)
                {
                    dbOld = new PolicyDatabaseInfo(name, membership);
                    databases.Add(dbOld);
                    databases.Sort(compareDatabase);
                }
                else
                {
                    dbOld.PolicyMembership = membership;
                }

                // After adding or updating, a database that doesn't fit the backup mode is forced
                // to Excluded, so in System mode a user database asked to be Included ends up
                // Excluded. All and Specific modes keep the requested membership.
                if (!IsBackupMatch(dbOld))
                    dbOld.PolicyMembership = PolicyMembershipType.Excluded;
            }
        }

        public PolicyInstanceInfo Clone()
        {
            // The clone gets the same names, mode, ID and edit state, plus a new
            // PolicyDatabaseInfo per database carrying name, membership and ID, so editing the
            // clone's databases leaves this instance unchanged.
            var clone = new PolicyInstanceInfo(ServerName, instanceName, backupMode);
            clone.ID = id;
            clone.editState = editState;

            for (int i = 0; i < databases.Count; i++)
            {
                var db = new PolicyDatabaseInfo(databases[i].Name, databases[i].PolicyMembership);
                db.ID = databases[i].ID;
                clone.AddDatabase(db);
            }

            return clone;
        }

        public void SyncWith(PolicyInstanceInfo other)
        {
            // The mode is assigned to the field, bypassing the BackupMode setter, so the
            // memberships copied from the other instance are kept rather than recomputed. Entries
            // are copied in the other list's order with name and membership only, so their IDs are
            // -1.
            backupMode = other.BackupMode;
            databases.Clear();

            foreach (PolicyDatabaseInfo db in other.Databases)
            {
                databases.Add(new PolicyDatabaseInfo(db.Name, db.PolicyMembership));
            }
        }

        #endregion

        #region private methods

        private bool IsBackupMatch(PolicyDatabaseInfo databaseInfo)
        {
            // All and Specific accept every database, User accepts only non-system ones, System
            // only system ones, and any other mode accepts none. Each database caches its system
            // check after the first call, made with this instance's full name.
            switch (backupMode)
            {
                case DatabaseBackupMode.All:
                    return true;
                case DatabaseBackupMode.User:
                    if(databaseInfo.IsSystemDatabase(SqlServerName))
                        return false;
                    return true;
                case DatabaseBackupMode.System:
                    if(databaseInfo.IsSystemDatabase(SqlServerName))
                        return true;
                    return false;
                case DatabaseBackupMode.Specific:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// In Specific mode every database becomes Excluded; in other modes a database that fits
        /// the mode becomes Included and the rest Excluded. Example: switching to User marks system
        /// databases Excluded and all others Included.
        /// </summary>
        private void UpdateDatabaseMemberships()
        {
            //just go through and set the database memberships
            foreach (PolicyDatabaseInfo databaseInfo in databases)
            {
                //if backup mode matches and if backup mode is not specific set policy membership to included
                if (IsBackupMatch(databaseInfo) && backupMode != DatabaseBackupMode.Specific)
                    databaseInfo.PolicyMembership = PolicyMembershipType.Included;
                //otherwise either the backup mode was not a match or we are in specific mode, so set membership to excluded
                else
                    databaseInfo.PolicyMembership =
                        PolicyMembershipType.Excluded;
            }
        }

        #endregion
    }
}
