/*
 * Tests the management-service helpers and the settings they carry. One test starts a StandIn on a
 * port, registers the client remoting channel and checks that IsReady returns the version,
 * configuration and metrics; it then checks that a closed port gives false and that bad server
 * names throw. The other tests cover ManagementServiceConfig and SmtpNotificationSettings. For the
 * config they check password encryption, refresh-interval limits, Copy, the repository connection
 * info, the text summary and defaults after deserialization. For the SMTP settings they check
 * field validation and a message sent through CreateClient to a minimal SMTP responder run on a
 * thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Management;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    [Collection("SqlServer")]
    public class ManagementServiceTests
    {
        [Fact]
        public void IsReadyAsksTheServiceForItsVersionConfigAndMetrics()
        {
            using (StandIn service = new StandIn("ManagementService.exe", "0 127.0.0.1,1433 SQLsafeRepository"))
            {
                // Calling registration twice must not throw, so registering an already registered
                // channel is tolerated.
                ManagementServiceHelper.RegisterClientRemotingChannel();
                ManagementServiceHelper.RegisterClientRemotingChannel();
                Version version;
                ManagementServiceConfig config;
                ManagementServiceSystemMetrics metrics;
                // A single IsReady call fills all three outputs from the service at that address
                // and port.
                Assert.True(ManagementServiceHelper.IsReady("127.0.0.1", service.Port, out version, out config, out metrics));
                Assert.Equal(7, version.Major);
                Assert.Equal("SQLsafeRepository", config.DatabaseName);
                Assert.Equal(Environment.ProcessorCount, metrics.ProcessorCount);
                // The StandIn's output must mention GetSystemMetrics, showing that the metrics
                // came from a call to the service.
                Assert.Contains("GetSystemMetrics", service.Output());

                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int closedPort = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                // Nothing listens on closedPort, so IsReady returns false and leaves version null
                // rather than throwing.
                Assert.False(ManagementServiceHelper.IsReady("127.0.0.1", closedPort, out version, out config, out metrics));
                Assert.Null(version);
                // An empty or null server name throws SQLsafeException from the first two getters
                // but ArgumentException from the manager getter.
                Assert.Throws<SQLsafeException>(() => ManagementServiceHelper.GetStatusReceiverObject(""));
                Assert.Throws<SQLsafeException>(() => ManagementServiceHelper.GetLicenseManagerRemotableObject(null, 1));
                Assert.Throws<ArgumentException>(() => ManagementServiceHelper.GetManagementServiceManagerRemotableObject(""));
                // Unregistering at the end leaves no client channel behind for later tests.
                ManagementServiceHelper.UnregisterClientRemotingChannel();
            }
        }

        [Fact]
        public void ConfigKeepsItsSettings()
        {
            ManagementServiceConfig config = new ManagementServiceConfig { ServerInstance = "HOST", DatabaseName = "Repo", SecurityModel = SecurityModel.User, SqlUsername = "sa", SqlPassword = "secret" };
            Assert.Equal("secret", config.SqlPassword);
            // SqlPasswordEncrypted holds a form that QuickDecrypt turns back into the plain
            // password.
            Assert.Equal("secret", EncryptionHelper.QuickDecrypt(config.SqlPasswordEncrypted));
            Assert.Equal(ManagementServiceConfig.DefaultPolicyRefreshInterval, config.PolicyRefreshInterval);
            // PolicyRefreshInterval is kept within 15 to 300: setting 5 reads back 15, and setting
            // 900 reads back 300.
            config.PolicyRefreshInterval = 5;
            Assert.Equal(15, config.PolicyRefreshInterval);
            config.PolicyRefreshInterval = 900;
            Assert.Equal(300, config.PolicyRefreshInterval);
            config.PrevalenceFlushAfterCommand = true;
            config.StatusCacheDir = "cache";

            // Copy carries every setting, including the password and flags. It gives the copy its
            // own Guid and its own SmtpSettings instance, so edits to one do not reach the other.
            ManagementServiceConfig copy = config.Copy();
            Assert.NotEqual(config.Guid, copy.Guid);
            Assert.Equal("secret", copy.SqlPassword);
            Assert.True(copy.PrevalenceFlushAfterCommand);
            Assert.Equal("cache", copy.StatusCacheDir);
            Assert.NotSame(config.SmtpSettings, copy.SmtpSettings);

            SqlServerConnectionInfo info;
            // With a username set, TryGetRepositoryConnectionInfo succeeds and its token carries
            // the password; clearing SqlUsername makes it fail.
            Assert.True(config.TryGetRepositoryConnectionInfo(out info));
            Assert.Equal("HOST", info.InstanceName);
            Assert.Equal("secret", info.GetAuthToken().Password);
            config.SqlUsername = null;
            Assert.False(config.TryGetRepositoryConnectionInfo(out info));
            // The summary uses dotted label columns, shows SQL for the User security model and Yes
            // for true flags, and leaves the password out.
            string summary = config.ToString();
            Assert.Contains("Repository Connection Security Model ... SQL", summary);
            Assert.Contains("Prevalence Flush After Command ......... Yes", summary);
            Assert.DoesNotContain("secret", summary);

            // GetUninitializedObject skips the constructor, so every field starts at its default.
            // After a BinaryFormatter round trip the object must still have a non-empty Guid, an
            // SmtpSettings instance and the default refresh interval, so deserialization supplies
            // these.
            ManagementServiceConfig old = (ManagementServiceConfig)FormatterServices.GetUninitializedObject(typeof(ManagementServiceConfig));
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, old);
            stream.Position = 0;
            ManagementServiceConfig read = (ManagementServiceConfig)new BinaryFormatter().Deserialize(stream);
            Assert.NotEqual(Guid.Empty, read.Guid);
            Assert.NotNull(read.SmtpSettings);
            Assert.Equal(ManagementServiceConfig.DefaultPolicyRefreshInterval, read.PolicyRefreshInterval);
        }

        [Fact]
        public void SmtpSettingsDeliverAMessage()
        {
            SmtpNotificationSettings settings = new SmtpNotificationSettings();
            // Port 0 and a null address are rejected by the setters themselves.
            Assert.Throws<ArgumentOutOfRangeException>(() => settings.ServerPort = 0);
            Assert.Throws<ArgumentNullException>(() => settings.ServerAddress = null);
            settings.ServerAuthPassword = "pw";
            Assert.Equal("pw", settings.ServerAuthPassword);
            Assert.NotEqual("pw", settings.ServerAuthPasswordEncrypted);
            // An empty password is stored as null.
            settings.ServerAuthPassword = "";
            Assert.Null(settings.ServerAuthPassword);

            // The listener takes a free loopback port that then serves as the SMTP server port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            settings.ServerAddress = "127.0.0.1";
            settings.ServerPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            settings.ServerSSL = false;
            SmtpNotificationSettings copy = settings.Copy();
            Assert.Equal(settings.ServerPort, copy.ServerPort);

            StringBuilder received = new StringBuilder();
            // Minimal SMTP server: it greets with 220, answers 354 to DATA, answers 221 to QUIT
            // and then stops, and answers 250 to every other command. Every line it reads is
            // appended to received, so the envelope and headers can be checked afterwards.
            Thread smtp = new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (StreamReader reader = new StreamReader(client.GetStream()))
                using (StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    writer.WriteLine("220 test");
                    string line;
                    bool data = false;
                    while ((line = reader.ReadLine()) != null)
                    {
                        received.AppendLine(line);
                        // In data mode, lines are only recorded. The lone dot ends the message and
                        // is acknowledged with 250.
                        if (data) { if (line == ".") { data = false; writer.WriteLine("250 queued"); } continue; }
                        if (line.StartsWith("DATA")) { data = true; writer.WriteLine("354 go on"); }
                        else if (line.StartsWith("QUIT")) { writer.WriteLine("221 bye"); break; }
                        else writer.WriteLine("250 ok");
                    }
                }
            });
            smtp.Start();
            // The client is built from the copy, which shows that Copy kept the address, port and
            // SSL setting.
            using (SmtpClient client = copy.CreateClient())
                client.Send("from@example.com", "to@example.com", "Backup failed", "Sales");
            // The five-second timeout bounds the wait if the client never sends QUIT.
            smtp.Join(5000);
            listener.Stop();
            Assert.Contains("RCPT TO:<to@example.com>", received.ToString());
            Assert.Contains("Subject: Backup failed", received.ToString());
        }
    }
}
