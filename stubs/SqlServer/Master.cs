// What master gives the library: the server's version, the extended procedures registered in
// sysobjects, and the statements that add and drop them and unload their DLL.
using System;
using System.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class Database
    {
        private void RegisterMaster()
        {
            // This stub gives the same fixed version and edition text on every machine, where SQL
            // Server reports its own build and edition.
            Statement(@"^SELECT CONVERT\(nvarchar\(128\), SERVERPROPERTY\('ProductVersion'\)\) AS ProductVersion, CONVERT\(nvarchar\(128\), SERVERPROPERTY\('Edition'\)\) AS Edition, @@VERSION AS Version$", (call, m) =>
                call.Result("ProductVersion:nvarchar", "Edition:nvarchar", "Version:nvarchar").Rows.Add(new object[]
                {
                    "15.0.2000.5", "Developer Edition (64-bit)", "Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64) SQL Server stand-in",
                }));
            Statement(@"^SELECT COUNT\(\*\) FROM master\.dbo\.sysobjects WHERE xtype = N'X' AND name = (@\w+)$", (call, m) =>
                call.Result("count:int").Rows.Add(new object[] { Table("sysobjects").Count(r => Equals(r.Get("name"), call.Text(m.Groups[1].Value))) }));
            Statement(@"^use master if (not )?exists \(select \* from master\.dbo\.sysobjects where id = object_id\(N'\[dbo\]\.\[(\w+)\]'\) and OBJECTPROPERTY\(id, N'IsExtendedProc'\) = 1\) exec master\.dbo\.sp_(add|drop)extendedproc '(\w+)'(?:, '([^']*)')?$", (call, m) =>
            {
                string name = m.Groups[2].Value;
                bool exists = Table("sysobjects").Any(r => Equals(r.Get("name"), name));
                if (m.Groups[3].Value == "add" && !exists)
                    Table("sysobjects").Add(new Row { { "name", name }, { "xtype", "X" }, { "dll", m.Groups[5].Value } });
                else if (m.Groups[3].Value == "drop" && exists)
                    Table("sysobjects").RemoveAll(r => Equals(r.Get("name"), name));
            });
            // In this stub, DBCC with (free) only records the DLL name in a table, where SQL
            // Server unloads that DLL from memory.
            Statement(@"^DBCC (\w+) \(free\)$", (call, m) => Table("unloaded_dlls").Add(new Row { { "dll", m.Groups[1].Value } }));
        }
    }
}
