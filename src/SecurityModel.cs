using System;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// How a connection to SQL Server logs in. DefaultIntegrated is Integrated.
    /// </summary>
    [Serializable]
    public enum SecurityModel
    {
        Integrated = 0,
        DefaultIntegrated = Integrated,
        User = 1,
    }
}
