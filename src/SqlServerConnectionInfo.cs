/*
 * Holds where to connect and how to log in: a server and database pair and a login token, which
 * SqlServerConnectionInfo combines. The string constructor builds both tokens and chains to the
 * token constructor, so both paths set the same fields. The instance name is fixed once built,
 * while the database name and the login can be replaced later.
 * SqlServerHelper.BuildConnectionString reads the login through GetAuthToken.
 */
using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// A server and database, and how to log in to them.
    /// </summary>
    [Serializable]
    public class SqlServerConnectionInfo
    {
        private readonly string instanceName;
        private string databaseName;
        private SqlServerAuthToken authToken;

        public SqlServerConnectionInfo(SqlServerDatabaseToken database, SqlServerAuthToken authToken)
        {
            // Only the two names are copied out; the database token is not kept, so changing
            // DatabaseName later leaves the token as it was.
            this.instanceName = database.SqlServerName;
            this.databaseName = database.DatabaseName;
            this.authToken = authToken;
        }

        /// <summary>
        /// Username and password are kept whatever the security model; BuildConnectionString sends
        /// them only when the model is User and otherwise asks for integrated security.
        /// </summary>
        public SqlServerConnectionInfo(string serverInstance, string databaseName, SecurityModel securityModel, string username, string password)
            : this(new SqlServerDatabaseToken(serverInstance, databaseName), new SqlServerAuthToken(username, password, securityModel))
        {
        }

        /// <summary>
        /// The server, as host, host\instance or host,port.
        /// </summary>
        public string InstanceName { get { return instanceName; } }

        public string DatabaseName
        {
            get { return databaseName; }
            set { databaseName = value; }
        }

        public SqlServerAuthToken GetAuthToken()
        {
            return authToken;
        }

        /// <summary>
        /// Swaps the login while keeping the server and database.
        /// </summary>
        public void ApplyAuthToken(SqlServerAuthToken authToken)
        {
            this.authToken = authToken;
        }
    }

    /// <summary>
    /// A database of a server.
    /// </summary>
    [Serializable]
    public class SqlServerDatabaseToken
    {
        public SqlServerDatabaseToken(string sqlServerName, string databaseName)
        {
            SqlServerName = sqlServerName;
            DatabaseName = databaseName;
        }

        public string SqlServerName { get; private set; }

        public string DatabaseName { get; private set; }
    }

    /// <summary>
    /// How to log in to a server: integrated, or a SQL login and its password.
    /// </summary>
    [Serializable]
    public class SqlServerAuthToken
    {
        /// <summary>
        /// A single shared token with no username or password; every read of DefaultIntegrated
        /// returns this same object, which its private setters keep from being changed outside the
        /// class.
        /// </summary>
        private static readonly SqlServerAuthToken defaultIntegrated = new SqlServerAuthToken(null, null, SecurityModel.Integrated);

        public SqlServerAuthToken(string username, string password, SecurityModel securityModel)
        {
            Username = username;
            Password = password;
            SecurityModel = securityModel;
        }

        public static SqlServerAuthToken DefaultIntegrated { get { return defaultIntegrated; } }

        public SecurityModel SecurityModel { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }
    }
}
