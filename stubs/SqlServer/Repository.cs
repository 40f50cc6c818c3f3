// The procedures of the product's repository database, over the stand-in's tables.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class Database
    {
        private void RegisterRepository()
        {
            // Alerts of a policy: the statuses and their notify limits, as two comma lists.
            Procedure("mc_SetPolicyAlertStatuses", call =>
            {
                Guid policy = (Guid)call.Get("policy_guid");
                Table("policy_alerts").RemoveAll(r => policy.Equals(r.Get("policy_guid")));
                string[] statuses = (call.Text("status") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                string[] limits = (call.Text("notify_limit") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < statuses.Length; i++)
                {
                    string limit = i < limits.Length ? limits[i].Trim() : "NULL";
                    Table("policy_alerts").Add(new Row { { "policy_guid", policy }, { "status", int.Parse(statuses[i]) },
                                                        { "notify_limit", limit.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null : (object)int.Parse(limit) } });
                }
                call.RowsAffected = statuses.Length;
            });
            Procedure("mc_GetPolicyAlertStatuses", call =>
            {
                Guid policy = (Guid)call.Get("policy_guid");
                call.Result("status:int", "notify_limit:int").AddRows(Table("policy_alerts").Where(r => policy.Equals(r.Get("policy_guid"))));
            });

            // A policy's operations, keyed by policy and backup type; saving gives the operation's id.
            Procedure("mc_SaveBackupPolicyOperation", call =>
            {
                Row row = call.ToRow();
                row["encryption_type"] = row.Get("encrytpion_type");
                Row saved = Upsert("policy_operations", row, "policy_id", "operation_type");
                if (!saved.ContainsKey("operation_id"))
                    saved["operation_id"] = NextId("policy_operations");
                call.Result("operation_id:int").AddRows(new[] { saved });
            });
            Procedure("mc_GetBackupPolicyOperation", call => call.Result(
                "operation_id:int", "policy_id:int", "operation_type:int", "verify_integrity:bit", "compression_type:int", "encryption_type:int",
                "password:nvarchar", "truncate_log:bit", "thread_count:int", "use_checksums:bit", "ignore_checksum_errors:bit", "copy_only:bit",
                "read_write_filegroups:bit", "olr_enabled:bit", "crossblade_enabled:bit", "operation_type2:int", "constraint1:nvarchar",
                "constraint2:nvarchar", "retry_settings:bigint", "include_logins:bit")
                .AddRows(Select("policy_operations", call, "policy_id", "operation_type")));

            // The location of an operation, with its mirror or stripe paths.
            Procedure("mc_SaveBackupPolicyOperationLocation", call =>
            {
                Row row = call.ToRow();
                row["enable_mirrors"] = row.Get("enableMirrors");
                row["ignore_mirror_failures"] = row.Get("ignoreMirrorFailures");
                row.Remove("location_id");
                Row saved = Upsert("policy_locations", row, "policy_id", "operation_id");
                if (!saved.ContainsKey("location_id"))
                    saved["location_id"] = NextId("policy_locations");
                Table("policy_location_paths").RemoveAll(r => Equals(r.Get("location_id"), saved["location_id"]));
                call.Set("location_id", saved["location_id"]);
            });
            Procedure("mc_SaveBackupPolicyOperationLocationPath", call => Table("policy_location_paths").Add(call.ToRow()));
            Procedure("mc_GetBackupPolicyOperationLocation", call => call.Result(
                "location_id:int", "location_type:int", "archive_location:nvarchar", "create_folder:bit", "append_archive:bit",
                "file_extension:nvarchar", "delete_old_files:bit", "delete_old_files_scalar:int", "delete_old_files_timeframe:int",
                "high_level:nvarchar", "low_level:nvarchar", "configuration_file_location:nvarchar", "management_class:nvarchar",
                "enable_mirrors:bit", "ignore_mirror_failures:bit", "delete_old_mirrors:bit", "delete_old_mirrors_scalar:int",
                "delete_old_mirrors_timeframe:int")
                .AddRows(Select("policy_locations", call, "policy_id", "operation_id")));
            Procedure("mc_GetBackupPolicyOperationLocationPaths", call => call.Result("path:nvarchar")
                .AddRows(Select("policy_location_paths", call, "policy_id", "operation_id", "location_id")));

            // The schedule of an operation.
            Procedure("mc_SaveBackupPolicyOperationSchedule", call => Upsert("policy_schedules", call.ToRow(), "policy_id", "operation_id"));
            Procedure("mc_GetBackupPolicyOperationSchedule", call => call.Result(
                "occurrence_type:int", "every:int", "days_of_week:int", "use_same_day_per_month:bit", "day_of_month:int",
                "monthly_occurrence_ordinal:int", "monthly_occurrence_ordinal_type:int", "once_per_day:bit", "start_time:datetime",
                "end_time:datetime", "times_per_day:int", "times_per_day_timeframe:int", "has_end_date:bit", "active_start_date:datetime",
                "active_end_date:datetime")
                .AddRows(Select("policy_schedules", call, "policy_id", "operation_id")));
        }
    
        /// <summary>
        /// Replaces the row with the same key values, or adds it; gives the stored row.
        /// </summary>
        private Row Upsert(string table, Row row, params string[] key)
        {
            Row existing = Table(table).FirstOrDefault(r => key.All(k => Equals(r.Get(k), row.Get(k))));
            if (existing == null)
            {
                Table(table).Add(row);
                return row;
            }
            foreach (KeyValuePair<string, object> field in row)
                existing[field.Key] = field.Value;
            return existing;
        }

        /// <summary>
        /// Gets the rows whose key fields equal the call's parameters of the same names.
        /// </summary>
        private IEnumerable<Row> Select(string table, Call call, params string[] key)
        {
            return Table(table).Where(r => key.All(k => Equals(r.Get(k), call.Get(k)))).ToList();
        }

        private int NextId(string table)
        {
            Row counter = Upsert("identities", new Row { { "table", table } }, "table");
            counter["value"] = Convert.ToInt32(counter.Get("value") ?? 0) + 1;
            return (int)counter["value"];
        }
    }
}
