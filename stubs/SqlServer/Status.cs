// The repository's status procedures, which keep operations ("actions") keyed by their action
// GUID, and the plain INSERT and SELECT statements a reader of the repository sends.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class Database
    {
        private void RegisterStatus()
        {
            Procedure("ms_AddQueueStatus", call =>
            {
                Row row = call.ToRow();
                row["state"] = "queued";
                Upsert("actions", row, "action_guid");
            });
            Procedure("ms_AddStartStatus", call =>
            {
                Row existing = Table("actions").FirstOrDefault(r => Equals(r.Get("action_guid"), call.Get("action_guid")));
                if (existing != null && !Equals(existing.Get("state"), "queued"))
                    throw new SqlError(2627, 14, string.Format("Violation of PRIMARY KEY constraint 'PK_actions'. Cannot insert duplicate key ({0}).", call.Get("action_guid")));
                Row row = call.ToRow();
                row["state"] = "started";
                Upsert("actions", row, "action_guid");
            });
            // An update's file list is kept beside the start's.
            Procedure("ms_AddUpdateStatus", call =>
            {
                Row action = Action(call);
                object start = action.Get("extended_params");
                Update(action, call);
                action["database_files"] = action["extended_params"];
                action["extended_params"] = start;
            });
            Procedure("ms_UpdateActionProgress", call => Update(Action(call), call));
            Procedure("ms_EndAction", call =>
            {
                Row action = Action(call);
                Update(action, call);
                action["state"] = "ended";
            });
            Procedure("ms_AddDeleteBackupArchiveStatus", call =>
            {
                foreach (XElement archive in XElement.Parse(call.Text("extended_params")).Elements("a"))
                    Table("deleted_archives").Add(new Row { { "archive", (string)archive.Attribute("n") }, { "deleted", (DateTime)archive.Attribute("t") } });
            });
            Procedure("ms_InsertBackupSetHistory", call => Table("backupset_history").Add(call.ToRow()));
            Procedure("ms_AddInstanceDatabaseListStatus", call =>
            {
                Table("instance_databases").RemoveAll(r => Equals(r.Get("server_name"), call.Text("server_name")));
                foreach (XElement instance in XElement.Parse(call.Text("extended_params")).Elements("i"))
                    foreach (XElement database in instance.Elements("db"))
                        Table("instance_databases").Add(new Row { { "server_name", call.Text("server_name") }, { "server_utc_offset", call.Get("server_utc_offset") },
                                                                   { "instance_name", (string)instance.Attribute("n") }, { "database_name", (string)database.Attribute("n") } });
            });
            // Operations of a server that have not ended are marked cancelled with the message.
            Procedure("ms_CleanupServerActions", call =>
            {
                foreach (Row action in Table("actions").Where(r => Equals(r.Get("server_name"), call.Text("server_name")) && !Equals(r.Get("state"), "ended")))
                {
                    action["state"] = "ended";
                    action["action_status"] = 4;
                    action["result_text"] = call.Text("message");
                }
            });
            // A policy's full backup: enabled only where the policy is and it has a full backup operation.
            Procedure("ms_GetBackupPolicyFullOperation", call => call.Result("policy_id:int", "name:nvarchar", "enabled:bit").AddRows(
                Table("policies").Where(p => Equals(p.Get("policy_guid"), call.Get("policy_guid"))).Select(p => new Row
                {
                    { "policy_id", p.Get("policy_id") }, { "name", p.Get("name") },
                    { "enabled", Convert.ToBoolean(p.Get("enabled")) && Table("policy_operations").Any(o => Equals(o.Get("policy_id"), p.Get("policy_id")) && Equals(o.Get("operation_type"), 1)) },
                }).ToList()));

            // Only this one INSERT shape is run, and every value must be a parameter name, since
            // each is looked up with call.Get; SQL Server would also take literals and
            // expressions. The affected-row count is always 1 here.
            Statement(@"^INSERT\s+INTO\s+(\w+)\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)$", (call, m) =>
            {
                string[] columns = m.Groups[2].Value.Split(',').Select(c => c.Trim()).ToArray();
                string[] values = m.Groups[3].Value.Split(',').Select(v => v.Trim()).ToArray();
                Row row = new Row();
                for (int i = 0; i < columns.Length; i++)
                    row[columns[i]] = call.Get(values[i]);
                Table(m.Groups[1].Value).Add(row);
                call.RowsAffected = 1;
            });
            Statement(@"^SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(@\w+))?$", (call, m) =>
            {
                List<Row> rows = Table(m.Groups[1].Value).Where(r => !m.Groups[2].Success || Equals(r.Get(m.Groups[2].Value), call.Get(m.Groups[3].Value))).ToList();
                // Columns are the keys of the selected rows in first-seen order, so a query
                // matching no rows gives a result with no columns, where SQL Server would still
                // send the table's columns. Each type comes from the first non-null value, string
                // when there is none, and decimals are always at scale 4.
                List<string> columns = rows.SelectMany(r => r.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                ResultSet result = new ResultSet();
                foreach (string column in columns)
                {
                    object sample = rows.Select(r => r.Get(column)).FirstOrDefault(v => v != null);
                    result.Columns.Add(new Column { Name = column, Type = sample == null ? typeof(string) : sample.GetType(), Scale = (byte)(sample is decimal ? 4 : 0) });
                }
                call.Results.Add(result.AddRows(rows));
            });
        }

        /// <summary>
        /// Gets the action a call names by its GUID.
        /// </summary>
        private Row Action(Call call)
        {
            Row action = Table("actions").FirstOrDefault(r => Equals(r.Get("action_guid"), call.Get("action_guid")));
            if (action == null)
                throw new SqlError(50000, 16, string.Format("Action {0} does not exist.", call.Get("action_guid")));
            return action;
        }
    }
}
