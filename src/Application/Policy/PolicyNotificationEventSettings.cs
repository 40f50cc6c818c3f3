/*
 * Keeps, for one policy GUID, which operation status codes trigger a notification and whether each
 * fires once or always. SetEvent and UpdateEvents keep the map free of Never entries, and GetEvent
 * reports Never for any absent code. Mutators raise Changed through NotifyChange, mostly only when
 * the content really changes. Load and Save move the map to and from stored procedures as two
 * parallel comma-separated lists. Apply(keywords) reads command-line keywords into the map, and
 * GetEventKeywords turns it back into keywords.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public sealed class PolicyNotificationEventSettings
    {
        private Guid m_policyGuid;
        /// <summary>
        /// Sorted by status code, so Save, GetHashCode and GetEventKeywords always walk the entries
        /// in the same order.
        /// </summary>
        private SortedDictionary<OperationStatusCode, NotificationFrequency> m_statuses;

        public event EventHandler Changed;

        /// <summary>
        /// Used by Clone: the chained constructor creates a fresh dictionary and entries are copied
        /// into it, so the clone shares no map with the source; Changed subscribers are not carried
        /// over.
        /// </summary>
        private PolicyNotificationEventSettings(PolicyNotificationEventSettings other)
            : this(other.m_policyGuid)
        {
            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> kvp in other.m_statuses)
            {
                m_statuses[kvp.Key] = kvp.Value;
            }
        }

        public PolicyNotificationEventSettings(Guid policyGuid)
        {
            m_policyGuid = policyGuid;
            m_statuses = new SortedDictionary<OperationStatusCode, NotificationFrequency>();
        }

        public bool IsAnyEventSet()
        {
            return m_statuses.Count > 0;
        }

        /// <summary>
        /// Passing Never normally returns false, because SetEvent and UpdateEvents remove Never
        /// entries instead of storing them.
        /// </summary>
        public bool IsAnyEventSet(NotificationFrequency frequency)
        {
            foreach (NotificationFrequency value in m_statuses.Values)
            {
                if (frequency == value)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Never empties the map; any other frequency is assigned to every code already present,
        /// and no codes are added. Example: {Error: Once, Success: Always} updated to Always
        /// changes only Error and raises Changed once.
        /// </summary>
        public void UpdateEvents(NotificationFrequency frequency)
        {
            if (NotificationFrequency.Never == frequency && 0 < m_statuses.Count)
            {
                m_statuses.Clear();
                NotifyChange();
            }
            else
            {
                // Codes are gathered first because assigning into a SortedDictionary while
                // enumerating its Keys would throw InvalidOperationException.
                List<OperationStatusCode> codes = new List<OperationStatusCode>();

                foreach (OperationStatusCode code in m_statuses.Keys)
                {
                    if (m_statuses[code] != frequency)
                    {
                        codes.Add(code);
                    }
                }

                foreach (OperationStatusCode code in codes)
                {
                    m_statuses[code] = frequency;
                }

                if (codes.Count > 0)
                {
                    NotifyChange();
                }
            }
        }

        public NotificationFrequency GetEvent(OperationStatusCode code)
        {
            if (m_statuses.ContainsKey(code))
            {
                return m_statuses[code];
            }

            return NotificationFrequency.Never;
        }

        /// <summary>
        /// A no-op when setting Never on an absent code or when the code already has this
        /// frequency, so Changed fires only on a real change.
        /// </summary>
        public void SetEvent(OperationStatusCode code, NotificationFrequency frequency)
        {
            if (NotificationFrequency.Never == frequency && m_statuses.ContainsKey(code))
            {
                m_statuses.Remove(code);
                NotifyChange();
            }
            else if (NotificationFrequency.Never != frequency && (!m_statuses.ContainsKey(code) || m_statuses[code] != frequency))
            {
                m_statuses[code] = frequency;
                NotifyChange();
            }
        }

        /// <summary>
        /// Each non-Never entry appends its integer code to the status list and either "1" (Once)
        /// or "NULL" (Always) to the limit list at the same position. Any other frequency throws
        /// before anything is written.
        /// </summary>
        public void Save(SqlConnection connection, SqlTransaction transaction)
        {
            StringBuilder statuses = new StringBuilder();
            StringBuilder frequencies = new StringBuilder();

            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> kvp in m_statuses)
            {
                if (NotificationFrequency.Never != kvp.Value)
                {
                    statuses.AppendFormat("{0},", (int)kvp.Key);

                    switch (kvp.Value)
                    {
                        case NotificationFrequency.Once:
                            frequencies.Append("1,");
                            break;

                        case NotificationFrequency.Always:
                            frequencies.Append("NULL,");
                            break;

                        default:
                            throw new InvalidOperationException("Unknown notification frequency.");
                    }
                }
            }

            // Removes the trailing comma; an empty map sends two empty strings, and the procedure
            // receives no statuses for the policy.
            if (statuses.Length > 0)
            {
                statuses.Length -= 1;
            }

            if (frequencies.Length > 0)
            {
                frequencies.Length -= 1;
            }

            SqlServerHelper.ExecuteNonQueryStoredProc(connection, transaction, 5, "mc_SetPolicyAlertStatuses",
                SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, m_policyGuid),
                SqlServerHelper.NewParameter("@status", SqlDbType.VarChar, statuses.ToString()),
                SqlServerHelper.NewParameter("@notify_limit", SqlDbType.VarChar, frequencies.ToString()));
        }

        /// <summary>
        /// Replaces the GUID and contents without raising Changed for the clear. Rows go through
        /// SetEvent, so each loaded row raises Changed and a Never value is dropped. A null table
        /// leaves the map empty.
        /// </summary>
        public void Load(Guid policyGuid, SqlConnection connection)
        {
            m_policyGuid = policyGuid;
            m_statuses.Clear();

            using (DataTable statuses = SqlServerHelper.ExecuteStoredProcedureQuery(connection, "mc_GetPolicyAlertStatuses",
                SqlServerHelper.NewParameter("@policy_guid", SqlDbType.UniqueIdentifier, m_policyGuid)))
            {
                if (null != statuses)
                {
                    foreach (DataRow row in statuses.Rows)
                    {
                        OperationStatusCode code = (OperationStatusCode)row["status"];
                        // A NULL limit is read as Always, mirroring Save; any other value is cast
                        // straight to the enum.
                        NotificationFrequency frequency = row.IsNull("notify_limit") ? NotificationFrequency.Always : (NotificationFrequency)row["notify_limit"];
                        SetEvent(code, frequency);
                    }
                }
            }
        }

        public PolicyNotificationEventSettings Clone()
        {
            return new PolicyNotificationEventSettings(this);
        }

        /// <summary>
        /// Copies the GUID and entries, then raises Changed exactly once, even when nothing
        /// differed.
        /// </summary>
        public void Apply(PolicyNotificationEventSettings other)
        {
            m_policyGuid = other.m_policyGuid;
            m_statuses.Clear();

            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> kvp in other.m_statuses)
            {
                m_statuses[kvp.Key] = kvp.Value;
            }

            NotifyChange();
        }

        /// <summary>
        /// Only adds Always entries for matched options and never removes existing ones.
        /// </summary>
        public void Apply(IEnumerable<string> keywords)
        {
            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnCancel))
            {
                SetEvent(OperationStatusCode.Cancelled, NotificationFrequency.Always);
            }

            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnSkip))
            {
                SetEvent(OperationStatusCode.Skipped, NotificationFrequency.Always);
            }

            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnSuccess))
            {
                SetEvent(OperationStatusCode.Success, NotificationFrequency.Always);
            }

            if (ArgumentHelper.AnyMatch(keywords, CliOption.MailTo_OnWarning))
            {
                SetEvent(OperationStatusCode.SuccessWithWarning, NotificationFrequency.Always);
            }

            // Runs after the other options, so Error is turned on whenever any event is set,
            // including entries present before this call.
            if (IsAnyEventSet())
            {
                SetEvent(OperationStatusCode.Error, NotificationFrequency.Always);
            }
        }

        /// <summary>
        /// Equal only when the GUID and every code/frequency pair match; the count check plus the
        /// key lookup rule out extra or missing codes on either side.
        /// </summary>
        public override bool Equals(object obj)
        {
            PolicyNotificationEventSettings policy = obj as PolicyNotificationEventSettings;

            if (null != policy && policy.m_policyGuid == m_policyGuid && policy.m_statuses.Count == m_statuses.Count)
            {
                foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> kvp in m_statuses)
                {
                    if (!policy.m_statuses.ContainsKey(kvp.Key))
                    {
                        return false;
                    }

                    if (policy.m_statuses[kvp.Key] != kvp.Value)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Built from the entries in sorted key order, so equal maps give equal strings. The GUID
        /// is left out, which still keeps equal objects hashing equally.
        /// </summary>
        public override int GetHashCode()
        {
            StringBuilder builder = new StringBuilder();

            foreach (KeyValuePair<OperationStatusCode, NotificationFrequency> kvp in m_statuses)
            {
                builder.Append(kvp.Key);
                builder.Append(',');
                builder.Append(kvp.Value);
            }

            return builder.ToString().GetHashCode();
        }

        /// <summary>
        /// Yields the first alias of the matching option for each code in key order; codes without
        /// a case yield nothing. The iterator is lazy, so changing the map while enumerating
        /// throws.
        /// </summary>
        public IEnumerable<string> GetEventKeywords()
        {
            foreach (OperationStatusCode code in m_statuses.Keys)
            {
                switch (code)
                {
                    case OperationStatusCode.Success:
                        yield return CliOption.MailTo_OnSuccess[0];
                        break;

                    case OperationStatusCode.Error:
                        yield return CliOption.MailTo_OnError[0];
                        break;

                    case OperationStatusCode.Cancelled:
                        yield return CliOption.MailTo_OnCancel[0];
                        break;

                    case OperationStatusCode.Skipped:
                        yield return CliOption.MailTo_OnSkip[0];
                        break;

                    case OperationStatusCode.SuccessWithWarning:
                        yield return CliOption.MailTo_OnWarning[0];
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the dictionary's live key collection, so later changes to the map show through
        /// it.
        /// </summary>
        public IEnumerable<OperationStatusCode> GetEvents()
        {
            return m_statuses.Keys;
        }

        private void NotifyChange()
        {
            // Copying to a local keeps the null check and the call on the same delegate if a
            // handler unsubscribes in between.
            EventHandler handler = Changed;

            if (null != handler)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
