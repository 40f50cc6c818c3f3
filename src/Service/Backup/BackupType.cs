using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// The kinds of database backup.
    /// </summary>
    [Serializable]
    public enum BackupType
    {
        Full = 1,
        Differential = 2,
        Log = 3,
        File = 4,
    }
}
