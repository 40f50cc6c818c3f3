/*
 * Extension methods turn the text values of command-line arguments back into settings, mostly by
 * matching CliOption's keyword sets, where every entry, not only the written one, is accepted. The
 * backup type, encryption type and compression level readers throw ArgumentException on an unknown
 * value. The storage device, recovery mode, security model and boolean readers instead return a
 * default case. ToIoErrorRetrySettings reads a whole CommandLineArgument, combining ToInt32 and
 * ToBoolean over its values.
 */
using System;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Shared.Encryption;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    /// <summary>
    /// Turns command-line values back into the settings the script generator wrote them from.
    /// </summary>
    public static class CommandLineValueExtensions
    {
        /// <summary>
        /// A switch without a value is on; otherwise true, yes, on or 1.
        /// </summary>
        public static bool ToBoolean(this string value)
        {
            // Null and "" both count as on, because a switch written without a value has a null
            // Value. Other text is trimmed before matching, so " yes " is on, while "false" or "0"
            // is off.
            return string.IsNullOrEmpty(value) || ArgumentHelper.AnyMatch(value.Trim(), "true", "yes", "on", "1");
        }

        public static int ToInt32(this string value)
        {
            // int.Parse throws FormatException on non-numeric text and OverflowException outside
            // the Int32 range. A null value throws NullReferenceException at Trim before parsing.
            return int.Parse(value.Trim());
        }

        public static StorageDevice ToStorageDevice(this string value)
        {
            return ArgumentHelper.AnyMatch(value, CliOption.Tsm, "Tape") ? StorageDevice.Tape : StorageDevice.File;
        }

        public static BackupType ToBackupType(this string value)
        {
            // The keyword sets share no entry, so the order of the checks does not change the
            // result. An unmatched value such as "Incremental" throws.
            if (ArgumentHelper.AnyMatch(value, CliOption.BackupType_Diff))
                return BackupType.Differential;
            if (ArgumentHelper.AnyMatch(value, CliOption.BackupType_Log))
                return BackupType.Log;
            if (ArgumentHelper.AnyMatch(value, CliOption.BackupType_File))
                return BackupType.File;
            if (ArgumentHelper.AnyMatch(value, CliOption.BackupType_Full))
                return BackupType.Full;
            throw new ArgumentException(string.Format("\"{0}\" is not a backup type.", value));
        }

        public static EncryptionType ToSgEncryptionType(this string value)
        {
            // Each set is checked in turn. The alias "3DES" is accepted as TripleDES_CAPI even
            // though only "TripleDES" is written, and an unknown name throws ArgumentException.
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_AES_128))
                return EncryptionType.AES_128_SAFE;
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_AES_256))
                return EncryptionType.AES_256_SAFE;
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_AES_FIPS))
                return EncryptionType.AES_128_CAPI_ATLAS;
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_Rijndael))
                return EncryptionType.AES_128_CAPI;
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_RC2))
                return EncryptionType.RC2_40_CAPI;
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_DES))
                return EncryptionType.DES_56_CAPI;
            if (ArgumentHelper.AnyMatch(value, CliOption.EncryptionType_TripleDES))
                return EncryptionType.TripleDES_CAPI;
            throw new ArgumentException(string.Format("\"{0}\" is not an encryption type.", value));
        }

        public static RecoveryMode ToRecoveryMode(this string value)
        {
            if (ArgumentHelper.AnyMatch(value, CliOption.RecoveryMode_NoRecovery))
                return RecoveryMode.NoRecovery;
            // Any value matching neither keyword returns RecoveryMode.Recovery, including null or
            // a misspelling.
            return ArgumentHelper.AnyMatch(value, CliOption.RecoveryMode_Standby) ? RecoveryMode.Standby : RecoveryMode.Recovery;
        }

        public static CompressionLevel ToCompressionLevel(this string value)
        {
            // keywords and levels are parallel arrays: index i of one maps to index i of the
            // other, so both must change together. For example, "4" matches at i = 4 and returns
            // LEVEL4.
            string[][] keywords = { CliOption.CompressionLevel_0, CliOption.CompressionLevel_1, CliOption.CompressionLevel_2,
                                    CliOption.CompressionLevel_3, CliOption.CompressionLevel_4, CliOption.CompressionLevel_ISpeed,
                                    CliOption.CompressionLevel_ISize };
            CompressionLevel[] levels = { CompressionLevel.None, CompressionLevel.LEVEL1, CompressionLevel.LEVEL2, CompressionLevel.LEVEL3,
                                          CompressionLevel.LEVEL4, CompressionLevel.DEFAULT, CompressionLevel.AdaptiveNRVSize };
            for (int i = 0; i < keywords.Length; i++)
                if (ArgumentHelper.AnyMatch(value, keywords[i]))
                    return levels[i];
            throw new ArgumentException(string.Format("\"{0}\" is not a compression level.", value));
        }

        public static SecurityModel ToSecurityModel(this string value)
        {
            return ArgumentHelper.AnyMatch(value, CliOption.SecurityModel_User) ? SecurityModel.User : SecurityModel.Integrated;
        }

        /// <summary>
        /// Gets the plain text of a value encrypted by <see cref="EncryptionHelper"/>.
        /// </summary>
        public static string ToEncryptedString(this string value)
        {
            // The input is the encrypted text, and the result is its plain text from
            // EncryptionHelper.QuickDecrypt.
            return EncryptionHelper.QuickDecrypt(value);
        }

        /// <summary>
        /// Gets retry settings from the values written for them: the interval, the seconds of a
        /// retry and the minutes of all retries. A switch alone keeps the defaults, false turns retries off.
        /// </summary>
        public static IoErrorRetrySettings ToIoErrorRetrySettings(this CommandLineArgument argument)
        {
            // With three or more values, the third is multiplied by 60 before it is passed. For
            // example, "10 30 5" gives IoErrorRetrySettings(10, 30, 300); any values past the
            // third are ignored.
            if (argument.Values.Count >= 3)
                return new IoErrorRetrySettings(argument.Values[0].ToInt32(), argument.Values[1].ToInt32(), argument.Values[2].ToInt32() * 60);
            // With fewer than three values only the first counts: none, or a true keyword, keeps
            // the defaults, and any other text disables retries.
            return argument.Value.ToBoolean() ? IoErrorRetrySettings.Default : IoErrorRetrySettings.Disabled;
        }
    }
}
