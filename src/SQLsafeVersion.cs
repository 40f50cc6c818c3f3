using System;
using System.Collections.Generic;
using System.Reflection;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Features of the product that not every version has.
    /// </summary>
    public enum ProductFeature
    {
        PreLedaCompressionEncryption,
        Mirroring,
        Notifications,
        VdiFilterBackupEngine,
        OperationSkipping,
        CrossBlade,
        FIPSCompliantEncryption,
        EncryptedTSMPassword,
        TSMServerAddressAndPort,
        BackupNetworkRetry,
        RestoreNetworkRetry,
        ServiceSystemMetrics,
    }

    /// <summary>
    /// The product's versions, and the features each has.
    /// </summary>
    public static class SQLsafeVersion
    {
        private static readonly Version current = Assembly.GetExecutingAssembly().GetName().Version;
        private static readonly Version leda = new Version(4, 0);
        private static readonly Version titan = new Version(4, 6);
        private static readonly Version minimumSupportedBackupPolicy = new Version(4, 5);

        /// <summary>
        /// The version each feature arrived in, and the version it left in (null while it stays).
        /// A PreLeda feature belongs to the versions before Leda.
        /// </summary>
        private static readonly Dictionary<ProductFeature, Version[]> features = new Dictionary<ProductFeature, Version[]>
        {
            { ProductFeature.PreLedaCompressionEncryption, new Version[] { new Version(0, 0), leda } },
            { ProductFeature.FIPSCompliantEncryption,      new Version[] { new Version(3, 5), null } },
            { ProductFeature.Mirroring,                    new Version[] { new Version(4, 5), null } },
            { ProductFeature.Notifications,                new Version[] { new Version(4, 5), null } },
            { ProductFeature.VdiFilterBackupEngine,        new Version[] { new Version(4, 6), null } },
            { ProductFeature.OperationSkipping,            new Version[] { new Version(4, 6), null } },
            { ProductFeature.CrossBlade,                   new Version[] { new Version(5, 0), null } },
            { ProductFeature.EncryptedTSMPassword,         new Version[] { new Version(5, 0), null } },
            { ProductFeature.TSMServerAddressAndPort,      new Version[] { new Version(5, 2), null } },
            { ProductFeature.BackupNetworkRetry,           new Version[] { new Version(5, 5), null } },
            { ProductFeature.RestoreNetworkRetry,          new Version[] { new Version(5, 5), null } },
            { ProductFeature.ServiceSystemMetrics,         new Version[] { new Version(6, 5), null } },
        };

        /// <summary>
        /// The version of this library.
        /// </summary>
        public static Version Current { get { return current; } }

        public static Version Titan { get { return titan; } }

        /// <summary>
        /// The oldest version whose backup policies are still supported.
        /// </summary>
        public static Version MinimumSupportedBackupPolicy { get { return minimumSupportedBackupPolicy; } }

        /// <summary>
        /// Gets whether a version has a feature.
        /// </summary>
        public static bool IsFeatureSupported(ProductFeature feature, Version version)
        {
            Version[] range = features[feature];
            return version >= range[0] && (range[1] == null || version < range[1]);
        }
    }
}
