using System;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Shared.Application.Installers
{
    /// <summary>
    /// A step of an installer: it works on the installer's state and gives false with its exception when it fails.
    /// </summary>
    public delegate bool InstallTask<T>(T state, out Exception exception);

    /// <summary>
    /// An installer of a product part on a host, run as a series of tasks.
    /// </summary>
    public abstract class InstallerBase
    {
        /// <summary>
        /// The host's WMI, reached as <see cref="WindowsIdentity"/>.
        /// </summary>
        protected readonly WmiHelper wmi = new WmiHelper();
        private readonly string hostName;

        protected InstallerBase(string hostName)
        {
            this.hostName = hostName;
        }

        public string HostName { get { return hostName; } }

        /// <summary>
        /// The Windows account the host is reached as; null for the current one.
        /// </summary>
        public WindowsIdentityToken WindowsIdentity
        {
            get { return wmi.Identity; }
            set { wmi.Identity = value; }
        }

        public event EventHandler<InstallerEventArgs> StatusChanged;

        /// <summary>
        /// Asks the user a yes-or-no question; without a handler the answer is no.
        /// </summary>
        public event EventHandler<InstallerPromptEventArgs> PromptUser;

        /// <summary>
        /// Lets the user confirm or change the host's CPU family, or cancel.
        /// </summary>
        public event EventHandler<InstallerCpuFamilyRequestEventArgs> CpuFamilyRequest;

        public abstract void Install();

        protected void OnStatusChanged(string message)
        {
            OnStatusChanged(message, false);
        }

        protected void OnStatusChanged(string message, bool noAbort)
        {
            EventHandler<InstallerEventArgs> handler = StatusChanged;
            if (handler != null)
                handler(this, new InstallerEventArgs(message, noAbort));
        }

        protected bool OnPromptUser(string message)
        {
            InstallerPromptEventArgs args = new InstallerPromptEventArgs(message, DialogResult.No);
            EventHandler<InstallerPromptEventArgs> handler = PromptUser;
            if (handler != null)
                handler(this, args);
            return args.DialogResult == DialogResult.Yes || args.DialogResult == DialogResult.OK;
        }

        protected void OnCpuFamilyRequest(InstallerCpuFamilyRequestEventArgs args)
        {
            EventHandler<InstallerCpuFamilyRequestEventArgs> handler = CpuFamilyRequest;
            if (handler != null)
                handler(this, args);
        }

        /// <summary>
        /// Runs the tasks in order and stops at the first that fails, giving its exception.
        /// </summary>
        protected bool ExecuteTasks<T>(T state, InstallTask<T>[] tasks, out Exception exception)
        {
            foreach (InstallTask<T> task in tasks)
                if (!task(state, out exception))
                    return false;
            exception = null;
            return true;
        }
    }

    /// <summary>
    /// A user name and password.
    /// </summary>
    [Serializable]
    public class AuthToken
    {
        public AuthToken(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; private set; }

        public string Password { get; private set; }
    }

    /// <summary>
    /// A Windows account, as DOMAIN\user, and its password.
    /// </summary>
    [Serializable]
    public class WindowsIdentityToken : AuthToken
    {
        public WindowsIdentityToken(string username, string password) : base(username, password)
        {
        }
    }

    public sealed partial class BackupServiceInstaller
    {
        private sealed partial class State
        {
            /// <summary>
            /// Gets whether the host's CPU is a 64-bit one.
            /// </summary>
            public bool Is64BitMachine()
            {
                return CpuFamily == WmiHelper.CpuFamily.x64 || CpuFamily == WmiHelper.CpuFamily.ia64;
            }
        }

        private sealed partial class SQLsafeEntry
        {
            /// <summary>
            /// Gets the earlier product with an installer of this product id, or null.
            /// </summary>
            public static SQLsafeEntry Find(Guid productId)
            {
                return Array.Find(knownProducts, entry => entry.Contains(productId));
            }

            public bool Contains(Guid productId)
            {
                return Array.IndexOf(this.productId, productId) >= 0;
            }
        }
    }

    public sealed partial class XspInstaller
    {
        private sealed partial class ServerInfo
        {
            /// <summary>
            /// Gets whether the server is its host's default instance.
            /// </summary>
            public bool UsesDefaultInstanceName()
            {
                string instance = new SqlServerName(ConnectionInfo.InstanceName).InstanceName;
                return string.IsNullOrEmpty(instance) || instance.Equals(SqlServerHelper.DefaultInstanceName, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
