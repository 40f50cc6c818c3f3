using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a free port for the tests of its collection, and keeps what it prints.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public SqlServerFixture()
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(SqlServerFixture).Assembly.Location), "SqlServer.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            string first = process.StandardOutput.ReadLine();
            Server = "127.0.0.1," + first.Substring(first.LastIndexOf(':') + 1);
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                    lock (output)
                        output.Add(line);
            });
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// The server name to connect to: 127.0.0.1,PORT.
        /// </summary>
        public string Server { get; private set; }

        public SqlServerConnectionInfo Connection(string database)
        {
            return new SqlServerConnectionInfo(Server, database, SecurityModel.User, "sa", "pw");
        }

        /// <summary>
        /// Gets the lines the stand-in has printed so far.
        /// </summary>
        public string Output()
        {
            Thread.Sleep(100);
            lock (output)
                return string.Join("\n", output.ToArray());
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }

    [CollectionDefinition("SqlServer")]
    public sealed class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
