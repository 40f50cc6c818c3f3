// SQL Server Agent's procedures in msdb, over the stand-in's tables of jobs, job steps and schedules.
using System;
using System.Linq;

namespace SqlServerStandIn
{
    internal sealed partial class Database
    {
        private void RegisterMsdb()
        {
            Procedure("sp_add_job", call =>
            {
                if (Table("sysjobs").Any(r => Equals(r.Get("name"), call.Text("job_name"))))
                    throw new SqlError(14261, 16, string.Format("The specified @name ('{0}') already exists.", call.Text("job_name")));
                Guid id = Guid.NewGuid();
                Table("sysjobs").Add(new Row { { "job_id", id }, { "name", call.Text("job_name") }, { "description", call.Text("description") ?? "" },
                                               { "enabled", (byte)(call.Has("enabled") && !Convert.ToBoolean(call.Get("enabled")) ? 0 : 1) } });
                call.Set("job_id", id);
            });
            Procedure("sp_add_jobserver", call => Job(call)["originating_server"] = call.Text("server_name"));
            Procedure("sp_update_job", call =>
            {
                Row job = Job(call);
                if (call.Has("new_name")) job["name"] = call.Text("new_name");
                if (call.Has("description")) job["description"] = call.Text("description");
                if (call.Has("enabled")) job["enabled"] = (byte)(Convert.ToBoolean(call.Get("enabled")) ? 1 : 0);
            });
            Procedure("sp_delete_job", call =>
            {
                Guid id = (Guid)Job(call)["job_id"];
                foreach (string table in new[] { "sysjobs", "sysjobsteps", "sysjobschedules" })
                    Table(table).RemoveAll(r => id.Equals(r.Get("job_id")));
            });
            // This stub always gives one result set of five columns. SQL Server's sp_help_job
            // returns many more columns, and for a named job it also returns further result sets
            // of the job's steps, schedules and target servers.
            Procedure("sp_help_job", call => call.Result("job_id:guid", "originating_server:nvarchar", "name:nvarchar", "enabled:tinyint", "description:nvarchar")
                .AddRows(Table("sysjobs").Where(r => (!call.Has("job_id") || Equals(r.Get("job_id"), call.Get("job_id"))) &&
                                                     (!call.Has("job_name") || Equals(r.Get("name"), call.Text("job_name"))))));

            Procedure("sp_add_jobstep", call => Table("sysjobsteps").Add(Part(call, "sysjobsteps", "step_id", false)));
            Procedure("sp_update_jobstep", call => Update(Part(call, "sysjobsteps", "step_id", true), call));
            Procedure("sp_delete_jobstep", call => Table("sysjobsteps").Remove(Part(call, "sysjobsteps", "step_id", true)));
            // This stub gives four columns, where SQL Server's sp_help_jobstep returns many more,
            // such as each step's actions and database.
            Procedure("sp_help_jobstep", call => call.Result("step_id:int", "step_name:nvarchar", "subsystem:nvarchar", "command:nvarchar")
                .AddRows(Table("sysjobsteps").Where(r => Equals(r.Get("job_id"), Job(call)["job_id"]) && (!call.Has("step_id") || Equals(r.Get("step_id"), call.Get("step_id"))))));

            Procedure("sp_add_jobschedule", call => Table("sysjobschedules").Add(Part(call, "sysjobschedules", "name", false)));
            Procedure("sp_update_jobschedule", call => Update(Part(call, "sysjobschedules", "name", true), call));
            Procedure("sp_delete_jobschedule", call => Table("sysjobschedules").Remove(Part(call, "sysjobschedules", "name", true)));
            // This stub gives twelve columns; SQL Server's sp_help_jobschedule also returns the
            // schedule's id and further columns.
            Procedure("sp_help_jobschedule", call => call.Result("schedule_name:nvarchar", "enabled:int", "freq_type:int", "freq_interval:int",
                    "freq_subday_type:int", "freq_subday_interval:int", "freq_relative_interval:int", "freq_recurrence_factor:int",
                    "active_start_date:int", "active_end_date:int", "active_start_time:int", "active_end_time:int")
                .AddRows(Table("sysjobschedules").Where(r => Equals(r.Get("job_id"), Job(call)["job_id"]) &&
                                                             (!call.Has("schedule_name") || Equals(r.Get("name"), call.Text("schedule_name"))))
                                                 .Select(r => new Row(r) { { "schedule_name", r.Get("name") } })));
        }

        /// <summary>
        /// Gets the job a call names by @job_id or @job_name, raising Agent's error where there is none.
        /// </summary>
        private Row Job(Call call)
        {
            Row job = Table("sysjobs").FirstOrDefault(r => call.Has("job_id") ? Equals(r.Get("job_id"), call.Get("job_id")) : Equals(r.Get("name"), call.Text("job_name")));
            if (job == null)
                throw new SqlError(14262, 16, string.Format("The specified @job_id ('{0}') does not exist.", call.Get("job_id") ?? call.Get("job_name")));
            return job;
        }

        /// <summary>
        /// Gets a job's step or schedule of the key the call names; for a new one, the call's values as a row.
        /// </summary>
        private Row Part(Call call, string table, string key, bool existing)
        {
            Row job = Job(call);
            Row part = Table(table).FirstOrDefault(r => Equals(r.Get("job_id"), job["job_id"]) && Equals(r.Get(key), call.Get(key)));
            if (existing && part == null)
                throw new SqlError(14262, 16, string.Format("The specified {0} ('{1}') does not exist.", key, call.Get(key)));
            if (!existing && part != null)
                throw new SqlError(14261, 16, string.Format("The specified {0} ('{1}') already exists.", key, call.Get(key)));
            if (existing)
                return part;
            Row row = call.ToRow();
            row["job_id"] = job["job_id"];
            return row;
        }

        /// <summary>
        /// Sets a row's fields to the call's parameters, keys left as they are.
        /// </summary>
        private static void Update(Row row, Call call)
        {
            // Each parameter, @job_name included, is stored as a field of its own name. So
            // @new_name becomes a field here, and the schedule keeps its name, unlike SQL Server's
            // sp_update_jobschedule, which renames the schedule.
            foreach (Parameter p in call.Parameters)
                if (!p.Name.Equals("@job_id", StringComparison.OrdinalIgnoreCase) && !p.Name.Equals("@action_guid", StringComparison.OrdinalIgnoreCase))
                    row[p.Name.TrimStart('@')] = p.Value;
        }
    }
}
