using System;
using Microsoft.Win32;

namespace Melretro.SQLsafe.Shared.Backup
{
    /// <summary>
    /// The product's settings in the registry (HKEY_LOCAL_MACHINE\SOFTWARE\Melretro\SQLsafe).
    /// </summary>
    public static class RegistrySettings
    {
        private const string ProductKey = @"SOFTWARE\Melretro\SQLsafe";

        internal static int GetInt32(string key, string name, int defaultValue)
        {
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(ProductKey + @"\" + key))
                return settings == null ? defaultValue : Convert.ToInt32(settings.GetValue(name, defaultValue));
        }

        private static void SetInt32(string key, string name, int value)
        {
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(ProductKey + @"\" + key))
                settings.SetValue(name, value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The backup agent's settings.
        /// </summary>
        public static class BackupService
        {
            /// <summary>
            /// Whether TSM sessions start in Unicode mode (1) or not (0).
            /// </summary>
            public static int TsmUseUnicode
            {
                get { return GetInt32("BackupService", "TsmUseUnicode", 1); }
                set { SetInt32("BackupService", "TsmUseUnicode", value); }
            }
        }
    }
}
