using System;
using System.Data;
using System.Data.SqlClient;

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

        #region Connections

        /// <summary>
        /// Opens a connection to the server and database of a connection info.
        /// </summary>
        public static SqlConnection OpenConnection(SqlServerConnectionInfo info)
        {
            SqlConnection connection = new SqlConnection(BuildConnectionString(info));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Gets the connection string of a connection info: its server and database, and an
        /// integrated or SQL login.
        /// </summary>
        public static string BuildConnectionString(SqlServerConnectionInfo info)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            builder.DataSource = info.InstanceName;
            builder.InitialCatalog = info.DatabaseName ?? string.Empty;
            builder.ApplicationName = "SQLsafe";
            SqlServerAuthToken token = info.GetAuthToken();
            if (token.SecurityModel == SecurityModel.User)
            {
                builder.UserID = token.Username ?? string.Empty;
                builder.Password = token.Password ?? string.Empty;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }
            return builder.ConnectionString;
        }

        /// <summary>
        /// Gets whether an error is a refused login.
        /// </summary>
        public static bool IsAuthException(SqlException exception)
        {
            return exception.Number == 18456 || exception.Number == 18452;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Creates a parameter; an enum value is sent as its number, null as NULL.
        /// </summary>
        public static SqlParameter NewParameter(string name, SqlDbType type, object value)
        {
            SqlParameter parameter = new SqlParameter(name, type);
            parameter.Value = value == null ? DBNull.Value : value is Enum ? Convert.ChangeType(value, Enum.GetUnderlyingType(value.GetType())) : value;
            return parameter;
        }

        public static SqlParameter NewParameter(string name, SqlDbType type, int size, object value)
        {
            SqlParameter parameter = NewParameter(name, type, value);
            parameter.Size = size;
            return parameter;
        }

        private static SqlCommand StoredProcedure(SqlConnection connection, SqlTransaction transaction, string procName, SqlParameter[] parameters)
        {
            SqlCommand command = new SqlCommand(procName, connection, transaction);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.AddRange(parameters);
            return command;
        }

        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, string procName, params SqlParameter[] parameters)
        {
            return ExecuteStoredProcedureQuery(connection, null, procName, parameters);
        }

        /// <summary>
        /// Runs a procedure and gets its first result set, or null where it gives none.
        /// </summary>
        public static DataTable ExecuteStoredProcedureQuery(SqlConnection connection, SqlTransaction transaction, string procName, params SqlParameter[] parameters)
        {
            using (SqlCommand command = StoredProcedure(connection, transaction, procName, parameters))
            {
                try
                {
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount == 0)
                            return null;
                        DataTable table = new DataTable(procName);
                        for (int i = 0; i < reader.FieldCount; i++)
                            table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                        object[] values = new object[reader.FieldCount];
                        while (reader.Read())
                        {
                            reader.GetValues(values);
                            table.Rows.Add(values);
                        }
                        return table;
                    }
                }
                finally
                {
                    // Frees the parameters, which callers may hand to the next command.
                    command.Parameters.Clear();
                }
            }
        }

        /// <summary>
        /// Runs a procedure and gets a reader over its results; the caller closes it.
        /// </summary>
        public static SqlDataReader ExecuteStoredProcedureQueryR(SqlConnection connection, SqlTransaction transaction, string procName, params SqlParameter[] parameters)
        {
            return StoredProcedure(connection, transaction, procName, parameters).ExecuteReader();
        }

        public static void ExecuteNonQueryStoredProc(SqlConnection connection, SqlTransaction transaction, int timeout, string procName, params SqlParameter[] parameters)
        {
            using (SqlCommand command = StoredProcedure(connection, transaction, procName, parameters))
            {
                command.CommandTimeout = timeout;
                command.ExecuteNonQuery();
                command.Parameters.Clear();
            }
        }

        public static object ExecuteScalar(SqlConnection connection, string tsql, SqlParameter[] parameters)
        {
            using (SqlCommand command = new SqlCommand(tsql, connection))
            {
                command.Parameters.AddRange(parameters);
                return command.ExecuteScalar();
            }
        }

        public static void ExecuteNonQuery(SqlConnection connection, string tsql)
        {
            using (SqlCommand command = new SqlCommand(tsql, connection))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// Gets whether an extended stored procedure of this name is registered in the server's master database.
        /// </summary>
        public static bool ExtendedStoredProcedureExists(SqlServerConnectionInfo info, string name)
        {
            using (SqlConnection connection = OpenConnection(info))
                return Convert.ToInt32(ExecuteScalar(connection, "SELECT COUNT(*) FROM master.dbo.sysobjects WHERE xtype = N'X' AND name = @name",
                    new SqlParameter[] { NewParameter("@name", SqlDbType.NVarChar, 128, name) })) > 0;
        }

        #endregion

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
