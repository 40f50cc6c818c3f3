/*
 * Reads a SQL Server's version, edition and processor with one query against master, and keeps
 * them as a read-only value. TryRead opens the connection, reads the single row, takes the
 * processor out of the @@VERSION text and builds the value. Any failure is logged at debug level
 * and reported as false with a null result.
 */
using System;
using System.Data.SqlClient;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// The editions of SQL Server the product tells apart.
    /// </summary>
    public enum SqlServerEditionType
    {
        Other,
        Desktop,
    }

    /// <summary>
    /// A SQL Server's version, edition and processor, as the server reports them.
    /// </summary>
    public class SqlServerVersion
    {
        private const string VersionQuery = "SELECT CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')) AS ProductVersion, " +
                                            "CONVERT(nvarchar(128), SERVERPROPERTY('Edition')) AS Edition, @@VERSION AS Version";

        private SqlServerVersion(Version productVersion, string edition, string processor)
        {
            ProductVersion = productVersion;
            Edition = edition;
            Processor = processor;
            // The edition type is derived from the edition text, ignoring case: "Desktop Engine"
            // gives Desktop, while "Standard Edition" gives Other.
            EditionType = edition.IndexOf("Desktop", StringComparison.OrdinalIgnoreCase) >= 0 ? SqlServerEditionType.Desktop : SqlServerEditionType.Other;
        }

        public Version ProductVersion { get; private set; }

        public int Major { get { return ProductVersion.Major; } }

        public string Edition { get; private set; }

        public SqlServerEditionType EditionType { get; private set; }

        /// <summary>
        /// The processor the server is built for, as @@VERSION names it (X64, Intel X86, IA-64).
        /// </summary>
        public string Processor { get; private set; }

        /// <summary>
        /// Reads the version of a server; false where it cannot be read.
        /// </summary>
        public static bool TryRead(string sqlServerName, SqlServerAuthToken authToken, out SqlServerVersion version)
        {
            version = null;
            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(new SqlServerConnectionInfo(new SqlServerDatabaseToken(sqlServerName, "master"), authToken)))
                using (SqlCommand command = new SqlCommand(VersionQuery, connection))
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // An empty result leaves the version null and returns false.
                    if (!reader.Read())
                        return false;
                    string text = reader.GetString(2);
                    // The processor is the text inside the first parentheses after " - ", or after
                    // the start when there is no dash. For example, "Server - 1.0 (X64) on host"
                    // gives "X64". With no closing parenthesis the processor is empty.
                    int dash = text.IndexOf(" - ", StringComparison.Ordinal);
                    int open = text.IndexOf('(', dash < 0 ? 0 : dash);
                    int close = open < 0 ? -1 : text.IndexOf(')', open);
                    // A product version that Version cannot parse throws here and ends in the
                    // catch below.
                    version = new SqlServerVersion(new Version(reader.GetString(0)), reader.GetString(1), close < 0 ? string.Empty : text.Substring(open + 1, close - open - 1));
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Connection, query and parsing failures all end here, so callers only ever see
                // true or false.
                Logger.DebugFormat("Could not read the version of {0}: {1}", sqlServerName, ex.Message);
                return false;
            }
        }

        public override string ToString()
        {
            return string.Format("{0} {1} ({2})", ProductVersion, Edition, Processor);
        }
    }
}
