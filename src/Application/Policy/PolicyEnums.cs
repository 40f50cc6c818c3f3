using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    /// <summary>
    /// How often a policy alert is sent.
    /// </summary>
    [Serializable]
    public enum NotificationFrequency
    {
        Never = 0,
        Once = 1,
        Always = 2,
    }
}
