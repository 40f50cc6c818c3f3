using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Calls to SQL Server, and its names.
    /// </summary>
    public static class SqlServerHelper
    {
        /// <summary>
        /// The name of a SQL Server's default instance.
        /// </summary>
        public const string DefaultInstanceName = "MSSQLSERVER";

        #region Names

        /// <summary>
        /// Gets a server name with a local alias of the host (".", "(local)", "localhost") replaced
        /// by this machine's network name; the instance or port stays.
        /// </summary>
        public static string ResolveNetworkName(string sqlServerName)
        {
            SqlServerName name = new SqlServerName(sqlServerName);
            if (!ArgumentHelper.AnyMatch(name.NetworkAddress, ".", "(local)", "localhost"))
                return sqlServerName;
            return Environment.MachineName + sqlServerName.Trim().Substring(name.NetworkAddress.Length);
        }

        /// <summary>
        /// Gets the instance of a server name, or the default instance's name where it names none.
        /// </summary>
        public static string GetInstanceName(string sqlServerName)
        {
            string instance = new SqlServerName(sqlServerName).InstanceName;
            return string.IsNullOrEmpty(instance) ? DefaultInstanceName : instance;
        }

        #endregion
    }
}
