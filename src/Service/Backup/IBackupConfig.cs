namespace Melretro.SQLsafe.Shared.Service.Backup
{
    /// <summary>
    /// Settings of a backup that a policy operation holds.
    /// </summary>
    public interface IBackupConfig
    {
        int NumberOfVirtualDevices { get; set; }
    }
}
