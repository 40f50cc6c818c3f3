// Stand-in for the product's management service: it registers the service's objects over .NET
// remoting on 127.0.0.1 at the port given on its command line, under the URIs the library asks
// for. The manager gives this program's version, a config naming the repository given on the
// command line, and measurements of this machine; the status receiver and the licence manager
// take nothing (the licence manager accepts no licence). It also plays the backup agent's object,
// which takes operation batches and runs none of them. It prints each call it is asked.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using Melretro.SQLsafe.Shared.Service.Management.Status;

namespace ManagementServiceStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Hashtable properties = new Hashtable { { "name", "SQLsafeManagementServer" }, { "port", args.Length > 0 ? int.Parse(args[0]) : 0 }, { "bindTo", "127.0.0.1" } };
            TcpServerChannel channel = new TcpServerChannel(properties, new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
            ChannelServices.RegisterChannel(channel, false);

            ManagementServiceConfig config = new ManagementServiceConfig();
            config.ServerInstance = args.Length > 1 ? args[1] : null;
            config.DatabaseName = args.Length > 2 ? args[2] : null;
            RemotingServices.Marshal(new ManagementServiceManager(config), "Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager");
            RemotingServices.Marshal(new StatusReceiver(), typeof(IStatusReceiver).FullName);
            RemotingServices.Marshal(new LicenseManager(), "LicenseManager");
            RemotingServices.Marshal(new BackupAgent(), typeof(IBackupRemotable).FullName);

            Console.WriteLine("listening on {0}", channel.GetChannelUri());
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>
    /// An object served for as long as the program runs.
    /// </summary>
    internal abstract class Served : MarshalByRefObject
    {
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    internal sealed class ManagementServiceManager : Served, IManagementServiceManager
    {
        private readonly ManagementServiceConfig config;

        public ManagementServiceManager(ManagementServiceConfig config)
        {
            this.config = config;
        }

        public Version GetVersion()
        {
            Console.WriteLine("GetVersion");
            return typeof(Program).Assembly.GetName().Version;
        }

        public ManagementServiceConfig GetManagementServiceConfig()
        {
            Console.WriteLine("GetManagementServiceConfig");
            return config;
        }

        public ManagementServiceSystemMetrics GetSystemMetrics()
        {
            Console.WriteLine("GetSystemMetrics");
            return new ManagementServiceSystemMetrics { MachineName = Environment.MachineName, ProcessorCount = Environment.ProcessorCount, OperatingSystem = Environment.OSVersion.ToString() };
        }
    }

    internal sealed class StatusReceiver : Served, IStatusReceiver
    {
    }

    internal sealed class LicenseManager : Served, ILicenseManager
    {
    }

    internal sealed class BackupAgent : Served, IBackupRemotable
    {
        public void SubmitOperationBatch(List<OperationConfig> batch)
        {
            foreach (OperationConfig config in batch)
                Console.WriteLine("SubmitOperationBatch {0} {1} database {2} on {3} to {4}", config.OperationType, config.BackupType,
                                  config.DatabaseName, config.CompleteServerInstanceName, config.BackupFilename);
        }
    }
}
