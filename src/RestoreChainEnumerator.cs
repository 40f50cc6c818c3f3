using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// An enumerable that returns the backups that would need to be applied to a 
    /// database in order to restore it to a specified point in time.
    /// </summary>
    /// <typeparam name="T">Any object that implements the ILsnInfo interface</typeparam>
    public sealed class RestoreChainEnumerator<T> : IEnumerable<T> where T : ILsnInfo
    {
        private readonly IList<T> _list;
        private readonly bool _checkFile;
        private readonly bool _throwLogException;
        private readonly DateTime? _pointInTime;


        /// <summary>
        /// Initializes a new instance of the RestoreChainEnumerator class
        /// and defaults the throwLogException argument to <c>false</c>.
        /// </summary>
        /// <param name="list">The backups to search.</param>
        /// <param name="checkFile"><c>true</c> to perform a file exisstance check.</param>
        /// <param name="pointInTime">Restores as close to this time as possible.</param>
        public RestoreChainEnumerator(IList<T> list, bool checkFile, DateTime? pointInTime)
        {
            _list = list;
            _checkFile = checkFile;
            _pointInTime = pointInTime;
            _throwLogException = false;
        }


        /// <summary>
        /// Initializes a new instance of the RestoreChainEnumerator class.
        /// </summary>
        /// <param name="list">The backups to search.</param>
        /// <param name="checkFile"><c>true</c> to perform a file exisstance check.</param>
        /// <param name="pointInTime">Restores as close to this time as possible.</param>
        /// <param name="throwLogException">
        /// Indicates whether to throw an exception when encountering a gap in the
        /// restore list of a possible out-of-order log restore.
        /// </param>
        /// <remarks>Setting this flag to false allows the restorable transaction logs to be returned.</remarks>
        public RestoreChainEnumerator(IList<T> list, bool checkFile, DateTime? pointInTime, bool throwLogException)
            : this(list, checkFile, pointInTime)
        {
            _throwLogException = throwLogException;
        }


        #region IEnumerable<T> Members

        /// <summary>
        /// The list must be ordered oldest first, because the scan walks backwards to find the
        /// latest backups. Nothing is computed until enumeration, and each enumeration scans the
        /// list again.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            // Search for most-recent Full before specified time,
            // and the most-recent Diff found before reaching it
            int candidateFull = -1;
            int candidateDiff = -1;
            // The scan stops at the first qualifying full, so only a differential later in the
            // list than that full can be chosen. Example: Full, Log, Diff, Log with no point in
            // time picks indexes 0 and 2, then logs from index 3.
            for (int i = _list.Count - 1; i >= 0; i--)
            {
                T item = _list[i];
                switch (item.BackupType)
                {
                    case Shared.Service.Backup.BackupType.Full:
                        // The test is strictly before the point in time, so a backup taken at
                        // exactly that time cannot be the base.
                        if (candidateFull == -1 && (_pointInTime == null || _list[i].Timestamp < _pointInTime))
                        {
                            candidateFull = i;
                        }
                        break;

                    case Shared.Service.Backup.BackupType.Differential:
                        if (candidateDiff == -1 && (_pointInTime == null || _list[i].Timestamp < _pointInTime))
                        {
                            candidateDiff = i;
                        }
                        break;
                }

                if (candidateFull != -1)
                {
                    break;
                }
            }


            // Stop if no base (full) backup exists
            if (candidateFull == -1)
            {
                // With no full backup the sequence is empty, not an exception.
                yield break;
            }
            else
            {
                // Items are yielded lazily, so a caller may already hold the full when a later
                // check throws.
                yield return _list[candidateFull];
            }


            // Throw an exception if the candidate differential belongs to the wrong base (full)
            if (candidateDiff > -1)
            {
                T diff = _list[candidateDiff];
                // A differential applies only to the full whose checkpoint LSN it records as its
                // base.
                if (diff.DatabaseBackupLsn != _list[candidateFull].CheckpointLsn)
                {
                    throw new BrokenRestoreChainException(String.Format(
                        "This differential backup set in {2} belongs to a more recent full backup than the one selected.  The full backup that this differential corresponds to was created between {0:g} and {1:g}.",
                        _list[candidateFull].CheckpointLsn,
                        _list[candidateDiff].DatabaseBackupLsn,
                        Path.GetFileName(_list[candidateDiff].Filename)));
                }

                yield return _list[candidateDiff];
            }


            // Seek out log backups
            int useBase = Math.Max(candidateFull, candidateDiff);
            // Logs are taken after the differential if one was chosen, or else after the full.
            // Math.Max works because -1 means no differential, and a chosen one always lies after
            // the full.
            decimal priorToLsn = _list[useBase].LastLsn;
            int lastLogIndex = -1;
            int previousLogIndex = -1;
            // Only logs are considered. Other types are skipped without changing priorToLsn.
            for (int i = useBase + 1; i < _list.Count; i++)
            {
                T item = _list[i];
                if (item.BackupType != Shared.Service.Backup.BackupType.Log)
                {
                    continue;
                }

                // Prepare for next iteration of loop
                previousLogIndex = lastLogIndex;
                lastLogIndex = i;


                // Throw an exception if the first log backup is too recent
                if (item.FirstLsn > priorToLsn)
                {
                    // A log whose first LSN lies beyond the last LSN applied would leave a gap in
                    // the chain.
                    throw new BrokenRestoreChainException(String.Format(
                        "The log backup set in {2} is too recent to apply to the database.  A one or more log backups that occured between {0:g} and {1:g} must be restored first.",
                        _list[Math.Max(previousLogIndex, useBase)].Timestamp,
                        item.Timestamp,
                        Path.GetFileName(item.Filename)));
                }


                // Throw an exception if the log backup is too old
                // With STNL logs, FirstLsn and LastLsn are the same 
                if (item.FirstLsn == item.LastLsn)
                {
                    // Such a log is used only when the point in time is at or before its
                    // timestamp. Otherwise it is skipped.
                    if ((_pointInTime == null) || (_pointInTime > item.Timestamp))
                    {
                        continue;
                    }
                }
                else if (item.LastLsn <= priorToLsn)
                {
                    // Logs already covered by what has been applied are skipped, unless
                    // _throwLogException is set.
                    if (_throwLogException)
                    {
                        throw new BrokenRestoreChainException(String.Format(
                            "The log backup {0} is too early to be used with full backup {1}.",
                            item.Filename,
                            _list[candidateFull].Filename));
                    }
                    else
                    {
                        continue;
                    }
                }


                // Perform a file check
                if (_checkFile && !File.Exists(item.Filename))
                {
                    // Only log files get this check. The full and the differential are yielded
                    // without one.
                    throw new BrokenRestoreChainException(String.Format(
                        "The existance of backup archive {0} cannot be verified.  The backup archives must be located manually.",
                        Path.GetFileName(item.Filename)));
                }


                // Bookkeeping for next iteration
                priorToLsn = item.LastLsn;

                yield return item;

                // The first log taken at or after the requested time reaches it; later logs are not needed
                if (_pointInTime != null && item.Timestamp >= _pointInTime)
                {
                    yield break;
                }
            }
        }

        #endregion


        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
