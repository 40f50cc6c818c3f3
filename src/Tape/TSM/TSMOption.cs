using System;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// The keys of the TSM storage options of an operation.
    /// </summary>
    [Serializable]
    public enum TSMOption
    {
        ClientNode,
        ClientOwnerPassword,
        ConfigFile,
        Filespace,
        HighLevel,
        Id,
        LowLevel,
        IncludeInactive,
        TcpServerAddress,
        TcpPort,
        ManagementClass,
    }
}
