using System;

namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// A backup's position in the database's log sequence.
    /// </summary>
    public interface ILsnInfo
    {
        BackupType BackupType { get; }
        DateTime Timestamp { get; }
        decimal FirstLsn { get; }
        decimal LastLsn { get; }
        decimal CheckpointLsn { get; }
        decimal DatabaseBackupLsn { get; }
        string Filename { get; }
    }

    /// <summary>
    /// Raised where the backups do not form a chain that can be restored.
    /// </summary>
    [Serializable]
    public class BrokenRestoreChainException : Exception
    {
        public BrokenRestoreChainException(string message) : base(message) { }
    }
}
