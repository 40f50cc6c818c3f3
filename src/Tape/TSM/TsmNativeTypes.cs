using System;
using System.Runtime.InteropServices;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    #region Native Enums

    public enum SendType { }

    public enum TsmDeleteType { }

    public enum GetType { }

    public enum QueryType { }

    #endregion

    #region Native Structs

    /// <summary>
    /// The version of the TSM API library: structure version, version, release, level, sublevel, Unicode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ApiVersion
    {
        public ushort release;
        public ushort level;
        public ushort subLevel;
        public ushort appLevel;
        public ushort platform;
        public byte unicode;
    }

    /// <summary>
    /// The environment the TSM API library is set up with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TsmEnvInit
    {
        public ushort release;
        public string options;
    }

    /// <summary>
    /// The settings a TSM session starts with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TsmInit
    {
        public ushort version;
        public IntPtr versionPtr;
        public string applicationType;
        public int useUnicode;
        public ushort useOtherLibLocale;
        public ushort dirSepChar;
        public string clientName;
        public string ownerPass;
        public string optionsString;
        public string optionFile;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct TsmSetUp { }

    /// <summary>
    /// What the TSM API library reports of an open session.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TsmSessionInfo
    {
        public ushort stVersion;
        public ushort commMethod;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string serverHostName;
        public uint serverTcpPort;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string serverNameRaw;
        public ushort serverVersion;
        public ushort serverRelease;
        public ushort serverLevel;
        public ushort serverSubLevel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65)]
        public string clientNode;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct TsmDate
    {
        public ushort year;
        public byte month;
        public byte day;
        public byte hour;
        public byte minute;
        public byte second;
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectName { }

    [StructLayout(LayoutKind.Sequential)]
    public struct DataBlk { }

    [StructLayout(LayoutKind.Sequential)]
    public struct TsmRegFS { }

    [StructLayout(LayoutKind.Sequential)]
    public struct TsmBindMC { }

    [StructLayout(LayoutKind.Sequential)]
    public struct TsmObjAttr { }

    [StructLayout(LayoutKind.Sequential)]
    public struct TsmAttributes { }

    [StructLayout(LayoutKind.Sequential)]
    public struct QueryBackup { }

    [StructLayout(LayoutKind.Sequential)]
    public struct TsmDelete { }

    #endregion

    #region TsmSessionHandle Class

    /// <summary>
    /// An open TSM session; disposing it ends the session.
    /// </summary>
    public sealed class TsmSessionHandle : IDisposable
    {
        private readonly uint sessionHandle;
        private readonly TsmSessionInfo info;
        private bool disposed;

        public TsmSessionHandle(uint sessionHandle, TsmSessionInfo info)
        {
            this.sessionHandle = sessionHandle;
            this.info = info;
        }

        public TsmSessionInfo Info { get { return info; } }

        /// <summary>
        /// The node the session runs as.
        /// </summary>
        public string ClientNode { get { return info.clientNode; } }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                TsmApiNativeMethods.tsmTerminate(sessionHandle);
            }
        }

        public override string ToString()
        {
            return sessionHandle.ToString();
        }
    }

    #endregion

    /// <summary>
    /// Raised where a TSM session cannot be started; the message names the return code, e.g. RC137.
    /// </summary>
    [Serializable]
    public class TsmSessionInitException : Exception
    {
        public TsmSessionInitException(string message) : base(message) { }
    }
}
