using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// An operation as the backup engine runs it: its config and what the engine learned of it.
    /// </summary>
    public class EngineOperationConfig
    {
        public EngineOperationConfig(OperationConfig operationConfig, ServiceConfig serviceConfig)
        {
            OperationConfig = operationConfig;
            ServiceConfig = serviceConfig;
            OperationGuid = Guid.NewGuid();
        }

        public OperationConfig OperationConfig { get; private set; }
        public ServiceConfig ServiceConfig { get; private set; }
        public Guid OperationGuid { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public Guid BackupSetGuid { get; set; }
        public int BackupSetIndex { get; set; }
        public long DatabaseSizeKB { get; set; }
        public long BackupSizeKB { get; set; }
        public int NumberOfWorkerThreads { get; set; }
        public int NumberOfVirtualDevices { get; set; }
        public string BackupServerCanonical { get; set; }
        public string SqlServerInstanceNameCanonical { get; set; }
        public bool IsDependentOperation { get; set; }
        public bool IsDistributionDatabase { get; set; }
        public string CliScript { get; set; }
        public CompressionLevel CompressionLevel { get; set; }
        public EncryptionType EncryptionType { get; set; }
        public string OperationUsername { get; set; }
    }

    /// <summary>
    /// The backup agent's object, reached over remoting.
    /// </summary>
    public interface IBackupRemotable
    {
        /// <summary>
        /// Hands the agent operations to run.
        /// </summary>
        void SubmitOperationBatch(List<OperationConfig> batch);
    }

    /// <summary>
    /// Calls to the backup agent.
    /// </summary>
    public static class BackupServiceHelper
    {
        /// <summary>
        /// Gets the backup agent of a server, or null where nothing answers on its port.
        /// </summary>
        public static IBackupRemotable GetBackupRemotableObject(string server)
        {
            int port = ServicePorts.Instance.BackupServerTcpPort;
            try
            {
                using (TcpClient client = new TcpClient())
                    client.Connect(server, port);
            }
            catch (SocketException)
            {
                return null;
            }
            return RemotingHelper.GetRemotingObject<IBackupRemotable>("SQLsafeBackupServer", server, port, typeof(IBackupRemotable).FullName, false);
        }
    }
}
