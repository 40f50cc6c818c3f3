using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A SQL Server name split into its parts: host, host\instance or host,port.
    /// </summary>
    public class SqlServerName
    {
        private readonly string networkAddress;
        private readonly string instanceName;
        private readonly int port;

        public SqlServerName(string sqlServerName)
        {
            string name = (sqlServerName ?? string.Empty).Trim();
            int comma = name.IndexOf(',');
            if (comma > -1)
            {
                int.TryParse(name.Substring(comma + 1).Trim(), out port);
                name = name.Substring(0, comma);
            }
            int slash = name.IndexOf('\\');
            networkAddress = slash > -1 ? name.Substring(0, slash) : name;
            instanceName = slash > -1 ? name.Substring(slash + 1) : null;
        }

        /// <summary>
        /// The host.
        /// </summary>
        public string NetworkAddress { get { return networkAddress; } }

        /// <summary>
        /// The named instance, or null for the default instance.
        /// </summary>
        public string InstanceName { get { return instanceName; } }

        /// <summary>
        /// The TCP port, or 0 where none is named.
        /// </summary>
        public int Port { get { return port; } }
    }
}
