using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The operations the backup engine runs.
    /// </summary>
    [Serializable]
    public enum OperationType
    {
        Backup = 1,
        Restore = 2,
        InstantRestore = 3,
        Verify = 4,
    }

    /// <summary>
    /// The outcome or state an operation reports.
    /// </summary>
    [Serializable]
    public enum OperationStatusCode
    {
        Info = 0,
        Success = 1,
        SuccessWithWarning = 2,
        Error = 3,
        Cancelled = 4,
        Skipped = 5,
        Progress2 = 6,
    }

    /// <summary>
    /// Where a backup archive is kept. Disk and File, and Tsm and Tape, are the same device.
    /// </summary>
    [Serializable]
    public enum StorageDevice
    {
        File = 0,
        Disk = File,
        Tape = 1,
        Tsm = Tape,
    }

    /// <summary>
    /// The tape storage providers.
    /// </summary>
    [Serializable]
    public enum StorageDeviceProvider
    {
        TSM = 0,
    }

    /// <summary>
    /// The state a restored database is left in.
    /// </summary>
    [Serializable]
    public enum RecoveryMode
    {
        Recovery = 0,
        NoRecovery = 1,
        Standby = 2,
    }

    /// <summary>
    /// Compression levels. The levels above 0xFF carry two digits, the high byte and the low nibble.
    /// </summary>
    [Serializable]
    public enum CompressionLevel
    {
        None = 0,
        LEVEL1 = 1,
        LEVEL2 = 2,
        LEVEL3 = 3,
        LEVEL4 = 4,
        DEFAULT = 5,
        AdaptiveNRVSpeed = 6,
        AdaptiveNRVSize = 7,
        AdaptivePIDSize = 8,
        NRV = 0x0101,
        ZlibFast = 0x0201,
        ZlibSmall = 0x0209,
        Bzip2 = 0x0309,
    }

    /// <summary>
    /// Encryption algorithms of backup archives.
    /// </summary>
    [Serializable]
    public enum EncryptionType
    {
        None = 0,
        AES_128_CAPI = 1,
        RC2_40_CAPI = 2,
        DES_56_CAPI = 3,
        TripleDES_CAPI = 4,
        AES_128_CAPI_ATLAS = 5,
        AES_128_SAFE = 6,
        AES_256_SAFE = 7,
        AES_256_CAPI = 8,
    }

    /// <summary>
    /// The unit of an archive's age.
    /// </summary>
    [Serializable]
    public enum DeleteArchiveTimeframe
    {
        Minutes = 0,
        Hours = 1,
        Days = 2,
        Weeks = 3,
        Months = 4,
    }
}
