using System;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    /// <summary>
    /// The management service's manager object, reached over remoting.
    /// </summary>
    public interface IManagementServiceManager
    {
        Version GetVersion();

        ManagementServiceConfig GetManagementServiceConfig();

        ManagementServiceSystemMetrics GetSystemMetrics();
    }

    /// <summary>
    /// What the management service measures of its machine.
    /// </summary>
    [Serializable]
    public class ManagementServiceSystemMetrics
    {
        public string MachineName { get; set; }

        public int ProcessorCount { get; set; }

        public string OperatingSystem { get; set; }
    }
}

namespace Melretro.SQLsafe.Shared.Service.Management.Licensing
{
    /// <summary>
    /// The management service's licence manager, reached over remoting.
    /// </summary>
    public interface ILicenseManager
    {
    }
}

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
    /// <summary>
    /// The management service's receiver of operation statuses, reached over remoting.
    /// </summary>
    public interface IStatusReceiver
    {
    }
}
