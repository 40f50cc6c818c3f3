using System;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// This class represents a SQL Server Database with our policy specific information
    /// </summary>
    /// <remarks>
    /// The IsSystemDatabase check for this class is a partial method implementation
    /// It looks for a delegate that will do the client specific work, 
    /// client code MUST set the delegate prior to the first call to IsSystemDatabase (see Client program entry method)
    /// </remarks>
    [Serializable]
    public class PolicyDatabaseInfo
    {
        #region Private vars

        /// <summary>
        /// Null until first asked or set; IsSystemDatabase caches its first answer here, so later
        /// changes to SystemDatabaseCheck do not affect this instance.
        /// </summary>
        private bool? isSystemDatabase;
        private int id;
        private readonly string name;
        private PolicyMembershipType policyMembership;
        private int utcOffset = 0;

        private static SystemDatabasePredicate isSystemDatabasePredicate;

        #endregion

        /// <summary>
        /// Delegate used by PolicyDatabaseInfo.IsSystemDatabase
        /// The server name is passed and then the database name
        /// This allows the delegate to adjust the result based upon server settings (i.e. if master has been user altered)
        /// </summary>
        /// <param name="serverName">The server the database name exists within</param>
        /// <param name="databaseName">The name of the database that will be determined if it is a system database</param>
        /// <returns>true if the database specified is one of the SQL Server system databases</returns>
        public static SystemDatabasePredicate SystemDatabaseCheck;

        #region Constructor

        /// <summary>
        /// Runs once before first use, so SystemDatabaseCheck starts with the name-list check;
        /// client code that assigns its own delegate replaces it for every instance.
        /// </summary>
        static PolicyDatabaseInfo()
        {
            // The static field is never assigned before this runs, so this branch always installs
            // the default name match.
            if(isSystemDatabasePredicate == null)
                isSystemDatabasePredicate = (serverName, databaseName) => ArgumentHelper.AnyMatch(databaseName, SharedConstants.SqlServerSystemDatabases);
            SystemDatabaseCheck = isSystemDatabasePredicate;
        }

        public PolicyDatabaseInfo(string name)
            : this(name, PolicyMembershipType.Included)
        {
        }

        public PolicyDatabaseInfo(string name, PolicyMembershipType membership)
        {
            this.name = name;
            policyMembership = membership;
            // -1 marks a database whose SQL Server ID is not yet known; UpdateDatabase(int, ...)
            // looks databases up by this value.
            id = -1;
        }

        #endregion

        /// <summary>
        /// Database ID as returned from SQL Server
        /// </summary>
        public int ID
        {
            get { return id; }
            set { id = value; }
        }

        /// <summary>
        /// The database name
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets/Sets the membership of this database in the policy
        /// </summary>
        public PolicyMembershipType PolicyMembership
        {
            get { return policyMembership; }
            set { policyMembership = value; }
        }

        /// <summary>
        /// Offset in minutes to the local time zone associated with this database
        /// </summary>
        public int UtcOffset
        {
            get { return utcOffset; }
            set { utcOffset = value; }
        }

        #region Public methods

        public PolicyDatabaseInfo Clone()
        {
            return null;
        }

        /// <summary>
        /// Overrides the delegate result; once set, IsSystemDatabase returns this value and never
        /// calls the check.
        /// </summary>
        public void SetIsSystemDatabase(bool value)
        {
            isSystemDatabase = value;
        }

        /// <summary>
        /// The first call fixes the result, so the instance name passed later is ignored once a
        /// value is cached.
        /// </summary>
        public bool IsSystemDatabase(string parentInstanceName)
        {
            if (!isSystemDatabase.HasValue)
            {
                // With the delegate cleared to null, falls back to a fixed, case-sensitive list of
                // the four system database names.
                if (SystemDatabaseCheck != null)
                    isSystemDatabase = SystemDatabaseCheck(parentInstanceName, name);
                else
                    isSystemDatabase = (name == "master" || name == "model" || name == "msdb" || name == "tempdb");
            }

            return isSystemDatabase.Value;
        }

        #endregion
    }
}
