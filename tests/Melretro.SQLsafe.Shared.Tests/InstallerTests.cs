/*
 * Tests the installers against the shared SqlServer fixture. XspInstaller checks master for the
 * extended procedures. When a login fails it raises SqlAuthRequest, and it keeps the token the
 * handler supplies for later calls. An unreachable server or a refused login yields false plus a
 * single entry in Messages. BackupServiceInstaller.IsInstalled and XspInstaller.Install throw
 * InvalidOperationException when the host cannot be reached.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Melretro.SQLsafe.Shared.Application.Installers;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    /// <summary>
    /// Putting the class in the SqlServer collection lets xUnit inject the shared SqlServerFixture.
    /// It also keeps these tests from running in parallel with the other classes in that
    /// collection.
    /// </summary>
    [Collection("SqlServer")]
    public class XspInstallerTests
    {
        /// <summary>
        /// The fifteen procedures that IsInstalled must find: dropping only xp_ss_expire is enough
        /// to turn it false.
        /// </summary>
        static readonly string[] EntryPoints =
        {
            "xp_ss_backup", "xp_ss_restore", "xp_ss_verify", "xp_ss_list", "xp_ss_listfiles", "xp_ss_objectrestore", "xp_ss_objectlist",
            "xp_ss_browse", "xp_ss_extract", "xp_ss_restoreheaderonly", "xp_ss_restorefilelistonly", "xp_ss_expire", "xp_ss_delete",
            "xp_ss_restorelast", "xp_ss_instantrestore",
        };
        /// <summary>
        /// Both templates put the procedure name in {0}, and AddCommand also puts the DLL name in
        /// {1}. The sysobjects check before sp_addextendedproc or sp_dropextendedproc lets either
        /// command run repeatedly without error.
        /// </summary>
        const string AddCommand = "use master if not exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_addextendedproc '{0}', '{1}'";
        const string DropCommand = "use master if exists (select * from master.dbo.sysobjects where id = object_id(N'[dbo].[{0}]') and OBJECTPROPERTY(id, N'IsExtendedProc') = 1) exec master.dbo.sp_dropextendedproc '{0}'";

        /// <summary>
        /// Shared fixture that gives the server name, connection strings per database and, through
        /// Output(), the text of what the server received.
        /// </summary>
        private readonly SqlServerFixture server;

        public XspInstallerTests(SqlServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void ExtendedProceduresAreFoundOnceAdded()
        {
            // The empty sa password makes the first login fail, so the SqlAuthRequest handler has
            // to run and supply the working password.
            XspInstaller installer = new XspInstaller("HOST") { SqlAuthToken = new SqlServerAuthToken("sa", "", SecurityModel.User) };
            int requests = 0;
            installer.SqlAuthRequest += (sender, e) => { requests++; e.NewAuthToken = new SqlServerAuthToken("sa", "pw", SecurityModel.User); };
            Assert.False(installer.IsInstalled(server.Server));
            // The handler ran exactly once and nothing was logged to Messages, so a login retried
            // with the token from the event counts as a successful check even though nothing is
            // installed yet.
            Assert.Equal(1, requests);
            Assert.Empty(installer.Messages);

            using (SqlConnection connection = SqlServerHelper.OpenConnection(server.Connection("master")))
            {
                // Registers every entry point directly through sp_addextendedproc, so the
                // installer is used here only to read the state.
                foreach (string entryPoint in EntryPoints)
                    SqlServerHelper.ExecuteNonQuery(connection, string.Format(AddCommand, entryPoint, "SQLsafe_ExtendedStoredProc.dll"));
                Assert.True(installer.IsInstalled(server.Server));
                Assert.True(SqlServerHelper.ExtendedStoredProcedureExists(server.Connection("master"), "xp_ss_backup"));

                // Dropping a single procedure makes IsInstalled false. The procedure is re-added
                // straight after, so the fixture stays fully installed for other tests.
                SqlServerHelper.ExecuteNonQuery(connection, string.Format(DropCommand, "xp_ss_expire"));
                Assert.False(installer.IsInstalled(server.Server));
                SqlServerHelper.ExecuteNonQuery(connection, string.Format(AddCommand, "xp_ss_expire", "SQLsafe_ExtendedStoredProc.dll"));
            }
            // Still one request: the token from the handler stayed in SqlAuthToken and served
            // every later check.
            Assert.Equal(1, requests);

            SqlServerVersion version;
            // TryRead logs in with that stored token; the asserted major version, processor and
            // edition describe the fixture's server.
            Assert.True(SqlServerVersion.TryRead(server.Server, installer.SqlAuthToken, out version));
            Assert.Equal(15, version.Major);
            Assert.Equal("X64", version.Processor);
            Assert.Equal(SqlServerEditionType.Other, version.EditionType);
            // The fixture's output must show that the sysobjects queries reached the server.
            Assert.Contains("sysobjects", server.Output());
        }

        [Fact]
        public void UnreachableServersAreReported()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string closed = "127.0.0.1," + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            XspInstaller installer = new XspInstaller("HOST") { SqlAuthToken = new SqlServerAuthToken("sa", "pw", SecurityModel.User) };
            Assert.False(installer.IsInstalled(closed));
            Assert.Contains("could not be contacted", installer.Messages.Single());

            XspInstaller refused = new XspInstaller("HOST") { SqlAuthToken = new SqlServerAuthToken("sa", "", SecurityModel.User) };
            // Cancelling the request stops the retry, so the login failure from the empty password
            // becomes the only message.
            refused.SqlAuthRequest += (sender, e) => e.Cancel = true;
            Assert.False(refused.IsInstalled(server.Server));
            Assert.Contains("Login failed", refused.Messages.Single());
            SqlServerVersion version;
            // TryRead also returns false, rather than throwing, for the unreachable address.
            Assert.False(SqlServerVersion.TryRead(closed, installer.SqlAuthToken, out version));
        }
    
        [Fact]
        public void RemoteHostsAreReachedThroughWmi()
        {
            BackupServiceInstaller agent = new BackupServiceInstaller("HOST", "MGMT", new AuthToken("DOM\\svc", "pw"));
            // When the host cannot be reached, these calls throw InvalidOperationException instead
            // of returning false. The message starts with the host name.
            InvalidOperationException failure = Assert.Throws<InvalidOperationException>(() => agent.IsInstalled());
            Assert.StartsWith("Could not connect to HOST.", failure.Message);
            XspInstaller installer = new XspInstaller("HOST") { WindowsIdentity = new WindowsIdentityToken("DOM\\admin", "pw") };
            Assert.StartsWith("Could not install extended stored procedures to HOST.", Assert.Throws<InvalidOperationException>(() => installer.Install(server.Server)).Message);
        }
    }
}
