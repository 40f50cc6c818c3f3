using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    /// <summary>
    /// A stand-in program from stubs/, started on a free port; keeps what it prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public StandIn(string program, string arguments)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(StandIn).Assembly.Location), program);
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string first = process.StandardOutput.ReadLine();
            Port = int.Parse(first.Substring(first.LastIndexOf(':') + 1));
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

        public int Port { get; private set; }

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

    /// <summary>
    /// Starts the SQL Server stand-in for the tests of its collection.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        private readonly StandIn standIn = new StandIn("SqlServer.exe", "0");

        /// <summary>
        /// The server name to connect to: 127.0.0.1,PORT.
        /// </summary>
        public string Server { get { return "127.0.0.1," + standIn.Port; } }

        public SqlServerConnectionInfo Connection(string database)
        {
            return new SqlServerConnectionInfo(Server, database, SecurityModel.User, "sa", "pw");
        }

        public string Output()
        {
            return standIn.Output();
        }

        public void Dispose()
        {
            standIn.Dispose();
        }
    }

    [CollectionDefinition("SqlServer")]
    public sealed class SqlServerCollection : ICollectionFixture<SqlServerFixture>
    {
    }
}
