// The procedures of the product's repository database, over the stand-in's tables.
using System;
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
        }
    }
}
