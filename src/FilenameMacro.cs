using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Expands %name% and {name} placeholders in backup file names. Both spellings produce the same
    /// values.
    /// </summary>
    public static class FilenameMacro
    {
        // %timestamp%                          yyyymmddHHMM (Local Time)
        // %utctimestamp%                       yyyymmddHHMM (UTC Time)
        // %instance%                           INSTANCENAME
        // %database%                           DATABASENAME
        // %ordinal%                            1
        // %total%                              3
        // %backuptype%                         FULL
        // %policyguid%                         GUID without dashes

        // {timestamp}                          yyyymmddHHMM (Local Time)
        // {utctimestamp}                       yyyymmddHHMM (UTC Time)
        // {instance}                           INSTANCENAME
        // {database}                           DATABASENAME
        // {ordinal}                            1
        // {total}                              3
        // {backuptype}                         FULL
        // {policyguid}                         GUID without dashes


        public const string TimeStamp = "%timestamp%";
        public const string UtcTimeStamp = "%utctimestamp%";
        public const string Instance = "%instance%";
        public const string Database = "%database%";
        public const string Ordinal = "%ordinal%";
        public const string Total = "%total%";
        public const string BackupType = "%backuptype%";
        public const string PolicyGuid = "%policyguid%";

        public const string TimeStamp2 = "{timestamp}";
        public const string UtcTimeStamp2 = "{utctimestamp}";
        public const string Instance2 = "{instance}";
        public const string Database2 = "{database}";
        public const string Ordinal2 = "{ordinal}";
        public const string Total2 = "{total}";
        public const string BackupType2 = "{backuptype}";
        public const string PolicyGuid2 = "{policyguid}";




        // Ad-Hoc Default Filename
        public const string DefaultAdhocBackupFilename = "%instance%_%database%_%backuptype%_%timestamp% (%ordinal% of %total%).safe";
        public const string DefaultUndoFilename = "%instance%_%database%_%timestamp%.undo";

        // Delete Default Filename
        public const string DeleteArchiveFilename = "%instance%_%database%_%backuptype%_%timestamp%.safe";

        // Log Shipping Default Filename
        public const string LogShipArchiveFilename = "%instance%_%database%_LS_%backuptype%_%utctimestamp%_%policyguid%.safe";
        public const string LogShipInitArchiveFilename = "%instance%_%database%_LS_Init_%policyguid%.safe";
        public const string LogShipSyncFilename = "%instance%_%database%_LS_mark_%policyguid%.sync";

        // Restore Policy Default Filename
        public const string RPSyncFilename = "%instance%_%database%_RP_mark_%policyguid%.sync";


        // Characters which Windows Explorer does not allow in a filename 
        // ref: http://support.microsoft.com/default.aspx?scid=kb;EN-US;q177506
        // They also show up in filters: http://support.microsoft.com/kb/q177027/
        // ','		a filter with any number of consecutive commas in the string (like ,) will match any kind of file, even ones with extensions.
        private const string invalidCharacters = @"[\\/:*?""<>|,\n]";
        /// <summary>
        /// This order decides what FindFirstMacro returns. No macro here is contained in another,
        /// so a match is never a fragment of a longer macro.
        /// </summary>
        static readonly string[] macros = new string[] { 
                                                        FilenameMacro.TimeStamp, FilenameMacro.TimeStamp2, 
                                                        FilenameMacro.UtcTimeStamp, FilenameMacro.UtcTimeStamp2, 
                                                        FilenameMacro.Instance, FilenameMacro.Instance2, 
                                                        FilenameMacro.Database, FilenameMacro.Database2, 
                                                        FilenameMacro.Ordinal, FilenameMacro.Ordinal2, 
                                                        FilenameMacro.Total, FilenameMacro.Total2, 
                                                        FilenameMacro.BackupType, FilenameMacro.BackupType2, 
                                                        FilenameMacro.PolicyGuid, FilenameMacro.PolicyGuid2 
                                                        };


        public static string Apply(string filename, string databaseName, string instanceName, BackupType backupType)
        {
            // Uses the local time now, ordinal and total of 1, and an empty GUID.
            return Apply(filename, DateTime.Now, 1, 1, databaseName, instanceName, backupType, Guid.Empty);
        }

        public static string Apply(string filename, DateTime time, int ordinal, int total, string databaseName, string instanceName, BackupType backupType)
        {
            return Apply(filename, time, ordinal, total, databaseName, instanceName, backupType, Guid.Empty);
        }

        public static string Apply(string filename, DateTime time, int ordinal, int total, string databaseName, string instanceName, BackupType backupType, Guid policyGuid)
        {
            // A null template gives null, and an empty one gives an empty string.
            if (filename == null)
                return null;


            // Apply the standard values
            string retValue = filename;
            
            // Names are sanitized so that a value like SRV\INST cannot add a path level. It
            // becomes SRV_INST.
            string _database = String.IsNullOrEmpty(databaseName) ? String.Empty : ReplaceInvalidCharacters(databaseName);
            string _instance = String.IsNullOrEmpty(instanceName) ? String.Empty : ReplaceInvalidCharacters(instanceName);

            // A zero or negative count renders as "1".
            string _ordinal = (ordinal > 0) ? ordinal.ToString() : "1";
            string _total = (total > 0) ? total.ToString() : "1";

            // The macro text is used as a regex pattern. '%', '{' and '}' match literally here,
            // and IgnoreCase lets %DATABASE% match too.
            retValue = Regex.Replace(retValue, FilenameMacro.Database, _database, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.Instance, _instance, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.Ordinal, _ordinal, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.Total, _total, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.BackupType, GetStringValue(backupType), RegexOptions.IgnoreCase);
            // Twelve digits with minute precision, so two backups in the same minute get the same
            // text.
            retValue = Regex.Replace(retValue, FilenameMacro.TimeStamp, time.ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            // ToUniversalTime treats a time of unspecified kind as local. A time that is already
            // UTC is unchanged.
            retValue = Regex.Replace(retValue, FilenameMacro.UtcTimeStamp, time.ToUniversalTime().ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            // Format "N" gives 32 hex digits with no dashes.
            retValue = Regex.Replace(retValue, FilenameMacro.PolicyGuid, policyGuid.ToString("N"), RegexOptions.IgnoreCase);

            // Try the syntax for the new macro constants - {timestamp} style
            retValue = Regex.Replace(retValue, FilenameMacro.Database2, _database, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.Instance2, _instance, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.Ordinal2, _ordinal, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.Total2, _total, RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.BackupType2, GetStringValue(backupType), RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.TimeStamp2, time.ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.UtcTimeStamp2, time.ToUniversalTime().ToString("yyyyMMddHHmm"), RegexOptions.IgnoreCase);
            retValue = Regex.Replace(retValue, FilenameMacro.PolicyGuid2, policyGuid.ToString("N"), RegexOptions.IgnoreCase);

            return retValue;
        }

        public static string ApplyForRestorePolicy(string filename, int ordinal, int total, string databaseName, string instanceName, BackupType backupType, Guid policyGuid)
        {
            // UTC is passed as the time, so %timestamp% and %utctimestamp% both expand to the same
            // 12 digits.
            DateTime time = DateTime.UtcNow;
            StringBuilder retValue = new StringBuilder(FilenameMacro.Apply(filename, time, ordinal, total, databaseName, instanceName, backupType, policyGuid));

            // Put the {timestamp} macro back in place of the applied timestamp
            string timeStamp = time.ToString("yyyyMMddHHmm");
            // Every occurrence of those 12 digits becomes {timestamp} again, including text
            // produced by %utctimestamp%. That leaves the timestamp for a later Apply.
            retValue.Replace(timeStamp, FilenameMacro.TimeStamp2);

            return retValue.ToString();
        }


        /// <summary>
        /// Locates the first macro from a list of macros usually placed in a potential split location.
        /// </summary>
        /// <param name="path">The path to analyze.</param>
        /// <returns>The first macro of the list found in the path, or <c>null</c> if no macro is found.</returns>
        public static string FindFirstMacro(string path)
        {
            ArgumentHelper.AssertNotNull(path, "path");

            foreach (string macro in macros)
            {
                // Returns the first macro in list order that occurs, not the leftmost one.
                // IndexOfFirstMacro gives the leftmost position.
                if (path.IndexOf(macro, StringComparison.CurrentCultureIgnoreCase) > -1)
                {
                    return macro;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the index of the first macro in the specified path.
        /// </summary>
        /// <param name="path">The path to analyze.</param>
        /// <returns>
        /// The index of the leftmost macro in the specified path; otherwise,
        /// <c>-1</c> if no macros were found.
        /// </returns>
        public static int IndexOfFirstMacro(string path)
        {
            ArgumentHelper.AssertNotNull(path, "path");

            int firstMacroIndex = -1;
            foreach (string macro in macros)
            {
                int index = path.IndexOf(macro, StringComparison.CurrentCultureIgnoreCase);
                if (index > -1)
                {
                    // Keeps the smallest index across all macros, or -1 when none occur.
                    if ((firstMacroIndex == -1) || (index < firstMacroIndex))
                    {
                        firstMacroIndex = index;
                    }
                }
            }
            return firstMacroIndex;
        }

        public static string GetBasePath(string filename)
        {
            string basePath = filename;
            int i;
            
            i = IndexOfFirstMacro(basePath);

            // The break makes this run at most once. It cuts at the last separator before the
            // first macro and appends a new GUID. For example, C:\bak\%database%\x.safe becomes
            // C:\bak\ plus a GUID. With no separator before the macro only the GUID remains. With
            // no macro the name comes back unchanged.
            while(i > -1)
            {
                int split = basePath.Substring(0, i).LastIndexOf(Path.DirectorySeparatorChar);
                basePath = basePath.Substring(0, split + 1) + Guid.NewGuid().ToString();
                break;
            }

            return basePath;
        }
        


        public static string ReplaceInvalidCharacters(string s)
        {
            StringBuilder sb = new StringBuilder(s);

            // Get a list of the default invalid 
            // characters from the System.IO classes
            IEnumerable<char> invalidChars = ListHelper.Union(
                    Path.GetInvalidFileNameChars(),
                    Path.GetInvalidPathChars());

            // Replace invalid characters with 
            // a safe (but not identical) character
            foreach (char c in invalidChars)
            {
                // Each invalid file name or path character becomes '_', so two different names can
                // map to the same text.
                sb.Replace(c, '_');
            }

            return sb.ToString();
        }

        private static string GetStringValue(BackupType backupType)
        {
            switch (backupType)
            {
                // Differential is shortened to "Diff". Every other type uses its enum name.
                case Shared.Service.Backup.BackupType.Differential:
                    return "Diff";

                default:
                    return backupType.ToString();
            }
        }



    }
}
