using System;
using Melretro.SQLsafe.Shared.Service.Backup;
using Melretro.SQLsafe.Shared.Service.Management.Licensing;
using Melretro.SQLsafe.Shared.Service.Management.Status;


namespace Melretro.SQLsafe.Shared.Service.Management
{
    /// <summary>
    /// <see cref="ManagementServiceHelper"/> class contains methods to assist in management service related usage, including
    /// Methods to register remoting channels and retrieve instances of remote management services
    /// </summary>
    public static class ManagementServiceHelper
    {

        /// <summary>
        /// Registers a remoting channel for the management service on the current client process as necessary.
        /// </summary>
        public static void RegisterClientRemotingChannel()
        {
            // Safe to call repeatedly where RemotingHelper handles an existing channel; it must
            // run before any remote object below is obtained.
            RemotingHelper.RegisterClientChannel("SQLsafeManagementClient");
        }

        /// <summary>
        /// Unregisters a remoting channel for the management service on the current client process as necessary.
        /// </summary>
        public static void UnregisterClientRemotingChannel()
        {
            RemotingHelper.UnregisterClientChannel("SQLsafeManagementClient");
        }

        /// <summary>
        /// Gets a remoting interface to the active SQLsafe Management Service status receiver for the specified remote server.
        /// </summary>
        /// <param name="remoteServer"></param>
        /// <returns></returns>
        public static IStatusReceiver GetStatusReceiverObject(string remoteServer)
        {
            // Uses the configured management service port from ServicePorts.
            return GetStatusReceiverObject(remoteServer, ServicePorts.Instance.ManagementServerTcpPort);
        }

        /// <summary>
        /// Gets a remoting interface to the active SQLsafe Management Service status receiver for the specified remote server.
        /// </summary>
        /// <param name="remoteServer"></param>
        /// <param name="mgmtServerTcpPort"></param>
        /// <returns></returns>
        public static IStatusReceiver GetStatusReceiverObject(string remoteServer, int mgmtServerTcpPort)
        {
            //bail if remote server is null or empty
            if (String.IsNullOrEmpty(remoteServer))
                throw new SQLsafeException("Remote server is null or empty");

            //get the remote status receiver for the management service on the specified server
            return RemotingHelper.GetRemotingObject<IStatusReceiver>("SQLsafeManagementServer", remoteServer, mgmtServerTcpPort, typeof(IStatusReceiver).FullName, false);
        }

        /// <summary>
        /// Throws SQLsafeException for a null or empty server name, as the other getters do.
        /// </summary>
        public static ILicenseManager GetLicenseManagerRemotableObject(string remoteServer, int managementServerTcpPort)
        {
            if (String.IsNullOrEmpty(remoteServer))
                throw new SQLsafeException("Remote server is null or empty");

            // The object is looked up by the name "LicenseManager", not by interface type name as
            // the status receiver is.
            return RemotingHelper.GetRemotingObject<ILicenseManager>("SQLsafeManagementServer", remoteServer, managementServerTcpPort, "LicenseManager", false);
        }

        public static IManagementServiceManager GetManagementServiceManagerRemotableObject(string remoteServer)
        {
            // Checked here as well as in the overload, so the error comes from ArgumentHelper for
            // this entry point.
            ArgumentHelper.AssertNotNullOrEmpty(remoteServer, "remoteServer");
            return GetManagementServiceManagerRemotableObject(remoteServer, ServicePorts.Instance.ManagementServerTcpPort);
        }

        public static IManagementServiceManager GetManagementServiceManagerRemotableObject(string remoteServer, int managementServerTcpPort)
        {
            //bail if remote server is null or empty
            if (String.IsNullOrEmpty(remoteServer))
                throw new SQLsafeException("Remote server is null or empty");

            // The remote object is located by the full type name of the server-side manager class,
            // so renaming or moving that class breaks the lookup.
            return RemotingHelper.GetRemotingObject<IManagementServiceManager>("SQLsafeManagementServer", remoteServer, managementServerTcpPort, "Melretro.SQLsafe.Shared.Service.Management.ManagementServiceManager", false);
        }

        /// <summary>
        /// Determines if the specified server has a management service installed.
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public static bool IsReady(string serverName)
        {
            return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort);
        }

        /// <summary>
        /// Determines if the specified server has a management service installed.
        /// </summary>
        /// <returns></returns>
        public static bool IsReady(string serverName, int port)
        {
            Version version;
            ManagementServiceConfig config;
            ManagementServiceSystemMetrics metrics;
            return IsReady(serverName, port, out version, out config, out metrics);
        }

        /// <summary>
        /// Determines if the specified server has a management service installed.
        /// </summary>
        /// <param name="serverName"></param>
        /// <param name="version"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static bool IsReady(string serverName, out Version version, out ManagementServiceConfig config)
        {
            ManagementServiceSystemMetrics metrics;
            return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort, out version, out config, out metrics);
        }

        /// <summary>
        /// Overload returning system metrics too, using the default management port.
        /// </summary>
        public static bool IsReady(string serverName, out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
        {
            return IsReady(serverName, ServicePorts.Instance.ManagementServerTcpPort, out version, out config, out metrics);
        }

        /// <summary>
        /// Never throws: any failure, including an empty server name or an unreachable host, yields
        /// false with all outputs null.
        /// </summary>
        public static bool IsReady(string serverName, int port, out Version version, out ManagementServiceConfig config, out ManagementServiceSystemMetrics metrics)
        {
            try
            {
                var manager = GetManagementServiceManagerRemotableObject(serverName, port);
                if (manager != null)
                {
                    version = manager.GetVersion();
                    config = manager.GetManagementServiceConfig();
                    // Metrics are requested only from service versions that support them; older
                    // services get null instead of a failing remote call.
                    metrics = SQLsafeVersion.IsFeatureSupported(ProductFeature.ServiceSystemMetrics, version) ? manager.GetSystemMetrics() : null;
                    return true;
                }
                // Out parameters must all be assigned on this path as well before returning false.
                version = null;
                config = null;
                metrics = null;
            }
            catch (Exception)
            {
                version = null;
                config = null;
                metrics = null;
            }
            return false;
        }
    }
}
