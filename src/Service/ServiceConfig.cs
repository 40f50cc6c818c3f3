using System;

namespace Melretro.SQLsafe.Shared.Service
{
    /// <summary>
    /// The settings every service of the product has.
    /// </summary>
    [Serializable]
    public class ServiceConfig
    {
        private string statusCacheDir;
        private bool prevalenceFlushAfterCommand;
        private int progressStatusInterval = 10;

        /// <summary>
        /// The folder where statuses wait until they are delivered.
        /// </summary>
        public string StatusCacheDir
        {
            get { return statusCacheDir; }
            set { statusCacheDir = value; }
        }

        /// <summary>
        /// Whether the service writes its state to disk after each command.
        /// </summary>
        public bool PrevalenceFlushAfterCommand
        {
            get { return prevalenceFlushAfterCommand; }
            set { prevalenceFlushAfterCommand = value; }
        }

        /// <summary>
        /// The seconds between progress statuses.
        /// </summary>
        public int ProgressStatusInterval
        {
            get { return progressStatusInterval; }
            set { progressStatusInterval = value; }
        }

        /// <summary>
        /// Copies these settings onto another config.
        /// </summary>
        protected void CopyTo(ServiceConfig target)
        {
            target.statusCacheDir = statusCacheDir;
            target.prevalenceFlushAfterCommand = prevalenceFlushAfterCommand;
            target.progressStatusInterval = progressStatusInterval;
        }
    }

    /// <summary>
    /// The TCP ports of the product's services, read from the product's settings.
    /// </summary>
    public sealed class ServicePorts
    {
        private static readonly ServicePorts instance = new ServicePorts();

        private ServicePorts()
        {
        }

        public static ServicePorts Instance { get { return instance; } }

        /// <summary>
        /// The backup agent's trusted port; the next port is its non-trusted one.
        /// </summary>
        public int BackupServerTcpPort
        {
            get { return Shared.Backup.RegistrySettings.GetInt32("Ports", "BackupServerTcpPort", 5155); }
        }

        /// <summary>
        /// The management service's trusted port; the next port is its non-trusted one.
        /// </summary>
        public int ManagementServerTcpPort
        {
            get { return Shared.Backup.RegistrySettings.GetInt32("Ports", "ManagementServerTcpPort", 5157); }
        }
    }

    /// <summary>
    /// Calls to the product's services over .NET remoting.
    /// </summary>
    public static class RemotingHelper
    {
        /// <summary>
        /// Registers the TCP channel that remote calls go out on, once per name.
        /// </summary>
        public static void RegisterClientChannel(string channelName)
        {
            if (System.Runtime.Remoting.Channels.ChannelServices.GetChannel(channelName) == null)
            {
                System.Collections.Hashtable properties = new System.Collections.Hashtable();
                properties["name"] = channelName;
                System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(
                    new System.Runtime.Remoting.Channels.Tcp.TcpClientChannel(properties, null), false);
            }
        }

        public static void UnregisterClientChannel(string channelName)
        {
            System.Runtime.Remoting.Channels.IChannel channel = System.Runtime.Remoting.Channels.ChannelServices.GetChannel(channelName);
            if (channel != null)
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(channel);
        }

        /// <summary>
        /// Gets a proxy of the object a service registers under a URI, at tcp://server:port/uri.
        /// Nothing is sent until the first call.
        /// </summary>
        public static T GetRemotingObject<T>(string channelName, string server, int port, string objectUri, bool secure)
        {
            return (T)Activator.GetObject(typeof(T), string.Format("tcp://{0}:{1}/{2}", server, port, objectUri));
        }
    }
}
