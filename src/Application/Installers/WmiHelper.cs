using System;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// A host's registry, services, processes, files and shares, reached through its WMI.
    /// </summary>
    public class WmiHelper
    {
        /// <summary>
        /// The CPU families of Windows hosts.
        /// </summary>
        public enum CpuFamily
        {
            Unknown = 0,
            x86,
            x64,
            ia64,
        }

        private const uint ProcessorArchitectureX86 = 0;
        private const uint ProcessorArchitectureIa64 = 6;
        private const uint ProcessorArchitectureX64 = 9;

        /// <summary>
        /// Whether the 64-bit view of the registry is read; null until it is known.
        /// </summary>
        public bool? Use64BitRegistry { get; set; }

        /// <summary>
        /// The account the host is reached as; null for the current one.
        /// </summary>
        public WindowsIdentityToken Identity { get; set; }

        #region Registry

        public string[] EnumRegistryKeys(string host, RegistryHive hive, string key)
        {
            ManagementBaseObject result = InvokeRegistry(host, "EnumKey", hive, key, null);
            return result == null ? null : (string[])result["sNames"];
        }

        public string GetRegistryStringValue(string host, RegistryHive hive, string key, string valueName)
        {
            ManagementBaseObject result = InvokeRegistry(host, "GetStringValue", hive, key, valueName);
            return result == null ? null : (string)result["sValue"];
        }

        public string[] GetRegistryMultiStringValue(string host, RegistryHive hive, string key, string valueName)
        {
            ManagementBaseObject result = InvokeRegistry(host, "GetMultiStringValue", hive, key, valueName);
            return result == null ? null : (string[])result["sValue"];
        }

        /// <summary>
        /// Calls a method of the host's StdRegProv, in the registry view <see cref="Use64BitRegistry"/>
        /// asks for; null where the key or value does not exist.
        /// </summary>
        private ManagementBaseObject InvokeRegistry(string host, string method, RegistryHive hive, string key, string valueName)
        {
            using (ManagementClass registry = new ManagementClass(Connect(host, "root\\default"), new ManagementPath("StdRegProv"), null))
            {
                ManagementBaseObject input = registry.GetMethodParameters(method);
                input["hDefKey"] = unchecked((uint)(int)hive);
                input["sSubKeyName"] = key;
                if (valueName != null)
                    input["sValueName"] = valueName;
                ManagementNamedValueCollection context = new ManagementNamedValueCollection();
                context.Add("__ProviderArchitecture", Use64BitRegistry == true ? 64 : 32);
                context.Add("__RequiredArchitecture", true);
                ManagementBaseObject result = registry.InvokeMethod(method, input, new InvokeMethodOptions(context, TimeSpan.MaxValue));
                return Convert.ToUInt32(result["ReturnValue"]) == 0 ? result : null;
            }
        }

        #endregion

        #region Services, Processes and the System

        public bool ServiceExists(string host, string serviceName)
        {
            return GetObject(host, string.Format("Win32_Service.Name='{0}'", Escape(serviceName))) != null;
        }

        /// <summary>
        /// Starts a process on the host.
        /// </summary>
        public bool CreateProcess(string host, string commandLine, out uint processId)
        {
            using (ManagementClass process = new ManagementClass(Connect(host, "root\\cimv2"), new ManagementPath("Win32_Process"), null))
            {
                ManagementBaseObject input = process.GetMethodParameters("Create");
                input["CommandLine"] = commandLine;
                ManagementBaseObject result = process.InvokeMethod("Create", input, null);
                bool created = Convert.ToUInt32(result["ReturnValue"]) == 0;
                processId = created ? Convert.ToUInt32(result["ProcessId"]) : 0;
                return created;
            }
        }

        /// <summary>
        /// Waits until a process of the host has ended; false when the timeout passes first.
        /// </summary>
        public bool WaitForProcessToComplete(string host, uint processId, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (GetObject(host, string.Format("Win32_Process.Handle='{0}'", processId)) != null)
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(1000);
            }
            return true;
        }

        public string GetSystemDirectory(string host)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Connect(host, "root\\cimv2"), new ObjectQuery("SELECT SystemDirectory FROM Win32_OperatingSystem")))
                foreach (ManagementObject system in searcher.Get())
                    return (string)system["SystemDirectory"];
            return null;
        }

        /// <summary>
        /// Gets whether the host runs the cluster service.
        /// </summary>
        public bool IsClustered(string host)
        {
            return ServiceExists(host, "ClusSvc");
        }

        public CpuFamily GetWindowsCpuFamily(string host)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Connect(host, "root\\cimv2"), new ObjectQuery("SELECT Architecture FROM Win32_Processor")))
                foreach (ManagementObject processor in searcher.Get())
                    switch (Convert.ToUInt32(processor["Architecture"]))
                    {
                        case ProcessorArchitectureX86: return CpuFamily.x86;
                        case ProcessorArchitectureX64: return CpuFamily.x64;
                        case ProcessorArchitectureIa64: return CpuFamily.ia64;
                    }
            return CpuFamily.Unknown;
        }

        #endregion

        #region Files and Shares

        /// <summary>
        /// Gets the version of a file of the host, or null where it has none.
        /// </summary>
        public Version GetFileVersion(string host, string path)
        {
            ManagementObject file = GetObject(host, string.Format("CIM_DataFile.Name='{0}'", Escape(path)));
            string version = file == null ? null : (string)file["Version"];
            return string.IsNullOrEmpty(version) ? null : new Version(version);
        }

        public string GetSharePath(string host, string shareName)
        {
            ManagementObject share = GetObject(host, string.Format("Win32_Share.Name='{0}'", Escape(shareName)));
            return share == null ? null : (string)share["Path"];
        }

        public bool DirectoryExists(string host, string path)
        {
            return GetObject(host, string.Format("Win32_Directory.Name='{0}'", Escape(path))) != null;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Connects to a namespace of the host's WMI as <see cref="Identity"/>.
        /// </summary>
        private ManagementScope Connect(string host, string wmiNamespace)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.EnablePrivileges = true;
            if (Identity != null && !string.IsNullOrEmpty(Identity.Username) && !host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                options.Username = Identity.Username;
                options.Password = Identity.Password;
            }
            ManagementScope scope = new ManagementScope(string.Format(@"\\{0}\{1}", host, wmiNamespace), options);
            scope.Connect();
            return scope;
        }

        /// <summary>
        /// Gets the object of a path in the host's root\cimv2, or null where there is none.
        /// </summary>
        private ManagementObject GetObject(string host, string path)
        {
            ManagementObject item = new ManagementObject(Connect(host, "root\\cimv2"), new ManagementPath(path), null);
            try
            {
                item.Get();
                return item;
            }
            catch (ManagementException ex)
            {
                if (ex.ErrorCode == ManagementStatus.NotFound)
                    return null;
                throw;
            }
        }

        /// <summary>
        /// Escapes a value for a WMI object path.
        /// </summary>
        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        #endregion
    }
}
