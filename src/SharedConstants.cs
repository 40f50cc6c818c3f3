namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Constants shared across the library.
    /// </summary>
    public static class SharedConstants
    {
        /// <summary>
        /// The names of SQL Server's system databases.
        /// </summary>
        public static readonly string[] SqlServerSystemDatabases = { "master", "model", "msdb", "tempdb" };
    }
}
