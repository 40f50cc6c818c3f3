/*
 * Tests the native TSM helpers: whether the API library loads, starting and ending sessions from
 * an options table, and converting TSM dates and 64-bit ids. The availability check runs twice:
 * once in the current domain, and once in a second AppDomain. That domain loads copies of the
 * assemblies from a temporary directory, where a dllmap config sends the native library name to a
 * file that is not there. The session test also checks that starting a session, whether it
 * succeeds or fails, sets the shared RegistrySettings value TsmUseUnicode back to 0.
 */
using System;
using System.Collections;
using System.IO;
using Melretro.SQLsafe.Shared.Backup;
using Melretro.SQLsafe.Shared.Tape.TSM;
using Xunit;

namespace Melretro.SQLsafe.Shared.Tests
{
    public class TsmTests
    {
        /// <summary>
        /// Runs the availability check in a domain whose copy of the library has no TSM API beside it.
        /// </summary>
        public sealed class WithoutApi : MarshalByRefObject
        {
            /// <summary>
            /// Because the class derives from MarshalByRefObject, this call runs inside the second
            /// domain, and only the bool crosses back.
            /// </summary>
            public bool IsAvailable() { return NativeUtilities.IsTsmApiAvailable(); }
        }

        [Fact]
        public void ApiIsAvailableOnlyWhereTheLibraryLoads()
        {
            Assert.True(NativeUtilities.IsTsmApiAvailable());

            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string here = Path.GetDirectoryName(typeof(NativeUtilities).Assembly.Location);
            // Copies only the assemblies the probe needs; any that are absent from the build
            // directory are skipped.
            foreach (string file in new[] { "Melretro.SQLsafe.Shared.dll", "log4net.dll", "BBS.License.dll", "Melretro.SQLsafe.Shared.Tests.dll", "xunit.assert.dll", "xunit.core.dll", "xunit.abstractions.dll" })
                if (File.Exists(Path.Combine(here, file)))
                    File.Copy(Path.Combine(here, file), Path.Combine(dir, file));
            File.WriteAllText(Path.Combine(dir, "Melretro.SQLsafe.Shared.dll.config"),
                "<configuration><dllmap dll=\"tsmapi64.dll\" target=\"libtsmapi64-absent.so\" /></configuration>");
            // With ApplicationBase set to the temporary directory, the domain loads the copied
            // library and its dllmap config.
            AppDomain domain = AppDomain.CreateDomain("without-tsm", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                WithoutApi probe = (WithoutApi)domain.CreateInstanceAndUnwrap(typeof(WithoutApi).Assembly.FullName, typeof(WithoutApi).FullName);
                Assert.False(probe.IsAvailable());
            }
            finally
            {
                // The domain is unloaded before its directory is deleted recursively.
                AppDomain.Unload(domain);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void SessionsStartWithTheConfigsOptionsAndEnd()
        {
            string optionsFile = Path.GetTempFileName();
            File.WriteAllText(optionsFile, "TCPSERVERADDRESS tsm.example\nTCPPORT 1600\n");
            try
            {
                // Set to 1 beforehand so the checks can see StartSession reset it to 0.
                RegistrySettings.BackupService.TsmUseUnicode = 1;
                Hashtable options = new Hashtable { { TSMOption.ClientNode, "sqlnode" }, { TSMOption.ClientOwnerPassword, "pw" }, { TSMOption.ConfigFile, optionsFile } };
                TsmSessionHandle session = NativeUtilities.StartSession(options);
                Assert.Equal(0, RegistrySettings.BackupService.TsmUseUnicode);
                // The client node is upper-cased: "sqlnode" becomes "SQLNODE". Address and port
                // come from the options file, since the table names neither.
                Assert.Equal("SQLNODE", session.ClientNode);
                Assert.Equal("tsm.example", session.Info.serverHostName);
                Assert.Equal(1600u, session.Info.serverTcpPort);
                NativeUtilities.EndSession(session);
                Assert.Contains("not valid", NativeUtilities.GetRCMSG(2014, 0));
                // After EndSession, calling terminate again on the handle number that ToString
                // gives returns a non-zero code.
                Assert.NotEqual(0, TsmApiNativeMethods.tsmTerminate(uint.Parse(session.ToString())));

                // Explicit address and port in the table take precedence over the options file.
                options[TSMOption.TcpServerAddress] = "127.0.0.1";
                options[TSMOption.TcpPort] = "1500";
                using (TsmSessionHandle second = NativeUtilities.StartSession(options))
                {
                    Assert.Equal("127.0.0.1", second.Info.serverHostName);
                    Assert.Equal(1500u, second.Info.serverTcpPort);
                    Assert.NotEqual(session.ToString(), second.ToString());
                }

                // An empty password makes the start fail with a message naming RC137 and
                // Authentication; TsmUseUnicode is still reset.
                options[TSMOption.ClientOwnerPassword] = "";
                TsmSessionInitException refused = Assert.Throws<TsmSessionInitException>(() => NativeUtilities.StartSession(options));
                Assert.Contains("RC137", refused.Message);
                Assert.Contains("Authentication", refused.Message);
                Assert.Equal(0, RegistrySettings.BackupService.TsmUseUnicode);
                Assert.Throws<SQLsafeException>(() => NativeUtilities.StartSession(null));
            }
            finally
            {
                File.Delete(optionsFile);
            }
        }

        [Fact]
        public void TsmValuesConvert()
        {
            Assert.Equal(new DateTime(2024, 2, 29, 23, 59, 58), NativeUtilities.ConvertTsmDate(new TsmDate { year = 2024, month = 2, day = 29, hour = 23, minute = 59, second = 58 }));
            // The ulong splits into two 32-bit halves: 4294967298 is 1 × 2^32 + 2, so hi is 1 and
            // lo is 2.
            Struct64 id = 4294967298UL;
            Assert.Equal(1u, id.hi);
            Assert.Equal(2u, id.lo);
            Assert.Equal("4294967298", (string)id);
            Assert.Equal(4294967298UL, (ulong)(Struct64)"4294967298");
            // Conversion through the decimal string works both ways, but "-1" cannot be converted
            // and raises InvalidCastException.
            Assert.Throws<InvalidCastException>(() => { Struct64 bad = "-1"; });
            QueryResponseBackupData data = new QueryResponseBackupData(new ObjectName(), 7, id, 1, new TsmDate { year = 2024 });
            Assert.Equal(7u, data.copyGroup);
            // A serialize-and-clone round trip keeps objId intact.
            Assert.Equal(4294967298UL, (ulong)ArgumentHelper.CloneSerializableObject(data).objId);
        }
    }
}
