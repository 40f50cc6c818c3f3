/*
 * Models the schedule of a backup policy operation and the policy job objects built around it. A
 * schedule owns an occurrence object (day, week or month pattern) and a frequency object (times
 * within a day), plus an active date window. It saves itself through stored procedures with the
 * dates in UTC and loads them back into local time, renders itself as text, and tests a moment
 * against its window. A derived schedule copies its values into a job schedule info. Job classes
 * open one connection per call and run abstract hooks, and a command builder gathers parameters on
 * a connection it closes when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
	/// <summary>
	/// Pairs an occurrence object and a frequency object, which it creates and owns for its whole
	/// life, with an active date window and an end-date flag. The references are readonly, so Load
	/// fills the existing objects in place. Anyone holding Occurrence or Frequency therefore sees
	/// the loaded values without fetching them again.
	/// </summary>
	public class PolicySchedule : IEquatable<PolicySchedule>
    {

        #region Constants

        /// <summary>
        /// Static text tables, filled once by the static constructor and read only when formatting.
        /// An enum value with no entry makes the dictionary indexer throw KeyNotFoundException
        /// inside the formatting method that looks it up.
        /// </summary>
        protected static readonly Dictionary<SqlJobScheduleMonthlyOccurrenceOrdinal, string> monthlyOrdinals = new Dictionary<SqlJobScheduleMonthlyOccurrenceOrdinal, string>();
        protected static readonly Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string> timeFrames = new Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string>();
        /// <summary>
        /// Abbreviated unit names, read only by ToShortString. The plural "s" is added separately
        /// by the caller.
        /// </summary>
        protected static readonly Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string> timeFramesShort = new Dictionary<SqlJobScheduleDailyFrequencyTimeframe, string>();

        #endregion

        #region Data members

        /// <summary>
        /// Created by the constructors and never replaced. The Occurrence property hands out this
        /// same instance.
        /// </summary>
        protected readonly SqlJobScheduleOccurrence occurrence;

        protected readonly SqlJobScheduleFrequency frequency;

        /// <summary>
        /// Controls whether activeEndDate has any effect. When it is false, InOutagePeriod skips
        /// the end check, ToString prints only the start date, and UpdateJobScheduleInfo leaves
        /// ActiveEndDate unset.
        /// </summary>
        protected bool hasEndDate;

        /// <summary>
        /// Holds local time. The property setter keeps the time of day only for today's date, but
        /// Load and GetNonLocalSchedule write this field directly and bypass that rule.
        /// </summary>
        protected DateTime activeStartDate;

        /// <summary>
        /// The property setter always stores the last second of the chosen day. Load and
        /// GetNonLocalSchedule write the field directly.
        /// </summary>
        protected DateTime activeEndDate;

        #endregion

        #region Constructors

		/// <summary>
		/// Runs once, before the first use of the type, so every instance shares the same filled
		/// tables.
		/// </summary>
		static PolicySchedule()
        {
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.First, "1st");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Second, "2nd");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Third, "3rd");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Fourth, "4th");
            monthlyOrdinals.Add(SqlJobScheduleMonthlyOccurrenceOrdinal.Last, "last");

            timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Minutes, "minute");
            timeFrames.Add(SqlJobScheduleDailyFrequencyTimeframe.Hours, "hour");

            timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Minutes, "min");
            timeFramesShort.Add(SqlJobScheduleDailyFrequencyTimeframe.Hours, "hr");
        }

		/// <summary>
		/// Starts active from the current moment with no end date. The end date becomes 23:59:59
		/// today through its setter. Because the start value is dated today, its setter keeps the
		/// current time of day instead of cutting it to midnight.
		/// </summary>
		public PolicySchedule()
        {
            ActiveEndDate = DateTime.Now;
            ActiveStartDate = DateTime.Now;
            hasEndDate = false;

            this.frequency = new SqlJobScheduleFrequency();
            this.occurrence = new SqlJobScheduleOccurrence();
        }

		/// <summary>
		/// Copies the three date fields and clones frequency and occurrence. The copy can then be
		/// changed, as GetNonLocalSchedule does, without affecting the original.
		/// </summary>
		protected PolicySchedule(PolicySchedule original)
        {
            this.activeEndDate = original.activeEndDate;
            this.activeStartDate = original.activeStartDate;
            this.hasEndDate = original.hasEndDate;

            this.frequency = original.frequency.Clone();
            this.occurrence = original.occurrence.Clone();
        }

        #endregion

        #region Public methods

		/// <summary>
		/// Returns the owned object itself, not a copy, so edits made through it change this
		/// schedule and its Equals result.
		/// </summary>
		public SqlJobScheduleOccurrence Occurrence
        {
            get
            {
                return occurrence;
            }
        }

		public SqlJobScheduleFrequency Frequency
        {
            get
            {
                return frequency;
            }
        }

		public bool HasEndDate
        {
            get
            {
                return hasEndDate;
            }
            set
            {
                hasEndDate = value;
            }
        }

		public DateTime ActiveStartDate
        {
            get
            {
                return activeStartDate;
            }
            // DateTime.Now is read at the moment of assignment. A value dated today keeps its
            // time, so today at 10:42 stays 10:42. Any other day is cut to midnight, so tomorrow
            // at 10:42 becomes tomorrow at 00:00.
            set
            {
                DateTime now = DateTime.Now;
                if (now.Date.Equals(value.Date))
                {
                    activeStartDate = value;
                }
                else
                {
                    activeStartDate = value.Date;
                }
            }
        }

		public DateTime ActiveEndDate
        {
            get
            {
                return activeEndDate;
            }
            set
            {
                // Takes midnight of the given day, adds a day, then steps back one second. Any
                // time on a given day therefore becomes 23:59:59 of that same day, and the whole
                // day is covered.
                activeEndDate = value.Date.AddDays(1).AddSeconds(-1);
            }
        }

        /// <summary>
        /// Wrapper for comparing only the local times of this schedule to DateTime.Now.
        /// If this schedule appears to be in an outage based on local time, this function will return true.
		/// </summary>
		public bool InOutagePeriod()
        {
            return InOutagePeriod(DateTime.Now);
        }

        /// <summary>
        /// Wrapper for comparing only the local times of this schedule to datetime.
        /// If this schedule appears to be in an outage based on local time, this function will return true.
		/// </summary>
		public bool InOutagePeriod(DateTime datetime)
        {
            //
            // Get current time only.
            //
            DateTime frequencyStart = this.frequency.StartTime;
            DateTime frequencyEnd = this.frequency.EndTime;

            // Puts the frequency's hour, minute and second onto the date being tested, so both
            // window edges fall on that day and the frequency's own date is ignored. For example,
            // a frequency of 08:00 to 18:00 tested at 19:30 gives a window from 08:00 to 18:00 on
            // the test day.
            DateTime startTime = new DateTime(datetime.Year, datetime.Month, datetime.Day, 
                                              frequencyStart.Hour, frequencyStart.Minute, frequencyStart.Second);
            
            // The final test uses strict comparisons. With a window of 08:00 to 18:00, 07:59 and
            // 18:00:01 count as outage, while exactly 08:00 and exactly 18:00 do not.
            DateTime endTime = new DateTime(datetime.Year, datetime.Month, datetime.Day,
                                            frequencyEnd.Hour, frequencyEnd.Minute, frequencyEnd.Second);

            // These come from the properties, which hold local values. The two overloads that take
            // an offset convert only the tested moment, never these dates.
            DateTime startDate = this.ActiveStartDate;
            DateTime endDate = this.ActiveEndDate;

            //
            // This compares only the date component of the values - time is UTC adjusted so it cant be used.
            //
            DateTime startDateNoTime = startDate.Subtract(startDate.TimeOfDay);
            // The end date is compared with the date of datetime, so its whole last day is active.
            DateTime endDateNoTime = endDate.Subtract(endDate.TimeOfDay);

            //
            // If we are outside the date range, it doesn't matter what time we are in.  Its an outage.
            //
            if (startDateNoTime > datetime)
            {
                // Reached when the start day's midnight is later than the tested moment, that is,
                // when the moment falls on an earlier day. Any time on the start day itself
                // passes, because the whole moment is compared against midnight.
                return true;
            }
            else if (endDateNoTime < datetime.Date && this.HasEndDate)
            {
                // Reached only when HasEndDate is set and the tested date is past the end day.
                // With no end date, even an end value in the past has no effect.
                return true;
            }

            //
            // If we made it here, we are within the date range.  Compare the times.
            //
            return datetime < startTime || datetime > endTime;
        }

        /// <summary>
        /// Compares the UTC time of the provided local time to this schedule's times.
        /// If this schedule appears to be in an outage based on UTC time, this function will return true.
		/// </summary>
		public bool InOutagePeriod(Int32 utcOffset)
        {
            // Converts the current local time with the given offset through TimeHelper, then runs
            // the same date and time checks on the result.
            return InOutagePeriod(TimeHelper.ConvertLocalTimeToNonLocal(DateTime.Now, utcOffset));
        }

        /// <summary>
        /// Compares the UTC time of the provided local time to this schedule's times.
        /// If this schedule appears to be in an outage based on UTC time, this function will return true.
		/// </summary>
		public bool InOutagePeriod(DateTime datetime, Int32 utcOffset)
        {
            // Same as the overload above, but converts the supplied moment instead of the current
            // time.
            return InOutagePeriod(TimeHelper.ConvertLocalTimeToNonLocal(datetime, utcOffset));

        }

		/// <summary>
		/// Calculates the span between each scheduled run time.
		/// Used only for verifying if a job should or should not have been run in the past.
		/// </summary>
		public TimeSpan GetFrequencyTimeSpan()
        {
            // A once-a-day schedule reports a span of one day, whatever TimesPerDay holds.
            if (frequency.OncePerDay)
            {
                return TimeSpan.FromDays(1);
            }
            
            // TimesPerDay is read as the length of the interval in the chosen unit, not as a
            // count. For example, 15 with Minutes gives 15 minutes, and 2 with Hours gives two
            // hours. Any other timeframe value throws.
            switch (frequency.TimesPerDayTimeframe)
            {
                case SqlJobScheduleDailyFrequencyTimeframe.Minutes:
                    return TimeSpan.FromMinutes(frequency.TimesPerDay);
                case SqlJobScheduleDailyFrequencyTimeframe.Hours:
                    return TimeSpan.FromHours(frequency.TimesPerDay);
                case SqlJobScheduleDailyFrequencyTimeframe.Days:
                    return TimeSpan.FromDays(frequency.TimesPerDay);
                default:
                    throw new InvalidOperationException("Invalid TimesPerDayTimeframe");
            }
        }

		public string ToShortString()
        {
            StringBuilder strb = new StringBuilder();
            
            // On demand is tested first, so an on-demand schedule never shows its frequency
            // settings.
            if (occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
            {
                strb.AppendFormat("On demand");
            }
            else if (frequency.OncePerDay)
            {
                strb.AppendFormat("Once per day at {0}", frequency.StartTime.ToShortTimeString());
            }
            else
            {
                // For example, 30 in Minutes from 08:00 to 18:00 renders as "Every 30 mins, "
                // followed by both times in the current culture's short time form. A value of 1
                // drops the plural "s".
                strb.AppendFormat("Every {0} {1}{2}, {3} to {4}",
                    frequency.TimesPerDay, timeFramesShort[frequency.TimesPerDayTimeframe],
                    frequency.TimesPerDay == 1 ? String.Empty : "s",
                    frequency.StartTime.ToShortTimeString(),
                    frequency.EndTime.ToShortTimeString());
            }

            return strb.ToString();
        }

		public PolicySchedule GetNonLocalSchedule(int utcOffset)
        {
            // Works on a copy, so this schedule keeps its local values. Only the two active dates
            // are shifted. They are assigned to the fields directly, so the setters' cut to
            // midnight or end of day is not applied to the shifted values.
            PolicySchedule copy = new PolicySchedule(this);
            copy.activeStartDate = TimeHelper.ConvertLocalTimeToNonLocal(copy.activeStartDate, utcOffset);
            copy.activeEndDate = TimeHelper.ConvertLocalTimeToNonLocal(copy.activeEndDate, utcOffset);

            return copy;
        }

		/// <summary>
		/// Writes every field in one call to mc_SaveBackupPolicyOperationSchedule on the caller's
		/// connection and transaction, so the write commits or rolls back with the caller's other
		/// work. The active dates are sent in UTC and Load converts them back to local time. The
		/// frequency start and end times are sent as they are.
		/// </summary>
		public void Save(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();
            
            SqlParameter policyIdParam = new SqlParameter("@policy_id", DbType.Int32);
            SqlParameter operationIdParam = new SqlParameter("@operation_id", DbType.Int32);
            SqlParameter occurrenceType = new SqlParameter("@occurrence_type", DbType.Int32);
            SqlParameter every = new SqlParameter("@every", DbType.Int32);
            SqlParameter daysOfWeek = new SqlParameter("@days_of_week", DbType.Int32);
            SqlParameter useSameDayPerMonth = new SqlParameter("@use_same_day_per_month", DbType.Boolean);
            SqlParameter dayOfMonth = new SqlParameter("@day_of_month", DbType.Int32);
            SqlParameter monthlyOccurrenceOrdinal = new SqlParameter("@monthly_occurrence_ordinal", DbType.Int32);
            SqlParameter monthylOccurrenceType = new SqlParameter("@monthly_occurrence_ordinal_type", DbType.Int32);
            SqlParameter oncePerDay = new SqlParameter("@once_per_day", DbType.Boolean);
            SqlParameter startTime = new SqlParameter("@start_time", DbType.DateTime);
            SqlParameter endTime = new SqlParameter("@end_time", DbType.DateTime);
            SqlParameter timesPerDay = new SqlParameter("@times_per_day", DbType.Int32);
            SqlParameter timesPerDayTimeFrame = new SqlParameter("@times_per_day_timeframe", DbType.Int32);
            SqlParameter hasEndDateParam = new SqlParameter("@has_end_date", DbType.Boolean);
            SqlParameter activeStartDateParam = new SqlParameter("@active_start_date", DbType.DateTime);
            SqlParameter activeEndDateParam = new SqlParameter("@active_end_date", DbType.DateTime);

            paramList.Add(policyIdParam);
            paramList.Add(operationIdParam);
            paramList.Add(occurrenceType);
            paramList.Add(every);
            paramList.Add(daysOfWeek);
            paramList.Add(useSameDayPerMonth);
            paramList.Add(dayOfMonth);
            paramList.Add(monthlyOccurrenceOrdinal);
            paramList.Add(monthylOccurrenceType);
            paramList.Add(oncePerDay);
            paramList.Add(startTime);
            paramList.Add(endTime);
            paramList.Add(timesPerDay);
            paramList.Add(timesPerDayTimeFrame);
            paramList.Add(hasEndDateParam);
            paramList.Add(activeStartDateParam);
            paramList.Add(activeEndDateParam);

            policyIdParam.Value = policyId;
            operationIdParam.Value = operationId;
            // Enum fields are sent as their integer values, and both Load overloads cast the same
            // integers back to the enum types.
            occurrenceType.Value = (int)occurrence.OccurrenceType;
            daysOfWeek.Value = (int)occurrence.DaysOfWeek;
            every.Value = occurrence.Every;
            useSameDayPerMonth.Value = occurrence.UseSameDayPerMonth;
            dayOfMonth.Value = occurrence.DayOfMonth;
            monthlyOccurrenceOrdinal.Value = (int)occurrence.MonthlyOccurrenceOrdinal;
            monthylOccurrenceType.Value = (int)occurrence.MonthlyOccurrenceOrdinalType;
            oncePerDay.Value = frequency.OncePerDay;
            startTime.Value = frequency.StartTime;
            endTime.Value = frequency.EndTime;
            timesPerDay.Value = frequency.TimesPerDay;
            timesPerDayTimeFrame.Value = (int)frequency.TimesPerDayTimeframe;
            hasEndDateParam.Value = hasEndDate;
            // ToUniversalTime treats Local and Unspecified values as local time, so each active
            // date is stored in UTC.
            activeStartDateParam.Value = activeStartDate.ToUniversalTime();
            activeEndDateParam.Value = activeEndDate.ToUniversalTime();

            // The returned table is never read. The using block exists only to dispose it.
            using (DataTable result = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_SaveBackupPolicyOperationSchedule", paramList.ToArray()))
            {
                
            }
        }

		/// <summary>
		/// Fetches the stored row with mc_GetBackupPolicyOperationSchedule inside the caller's
		/// transaction, then fills this instance through the DataRow overload. Only the first row
		/// is used; any further rows are ignored.
		/// </summary>
		public void Load(SqlConnection connection, SqlTransaction transaction, int operationId, int policyId)
        {
            List<SqlParameter> paramList = new List<SqlParameter>();

            SqlParameter policyIdParam = new SqlParameter("@policy_id", DbType.Int32);
            SqlParameter operationIdParam = new SqlParameter("@operation_id", DbType.Int32);

            paramList.Add(policyIdParam);
            paramList.Add(operationIdParam);

            policyIdParam.Value = policyId;
            operationIdParam.Value = operationId;

            using (DataTable schedule = SqlServerHelper.ExecuteStoredProcedureQuery(connection, transaction, "mc_GetBackupPolicyOperationSchedule", paramList.ToArray()))
            {
                // A null table or an empty one is logged and raised as ApplicationException before
                // any field is touched, so this schedule stays unchanged.
                if (schedule == null || schedule.Rows.Count == 0)
                {
                    Logger.Error("Failed to load schedule for policy id = " + policyId + ", operation id = " + operationId);
                    throw new ApplicationException("Failed to load schedule for policy id = " + policyId + ", operation id = " + operationId);
                }

                Load(schedule.Rows[0]);
            }
        }

		/// <summary>
		/// Turns each column into text and parses it, so the method works whether the column holds
		/// a typed value or text. A missing column throws from the row indexer. A value that does
		/// not parse throws partway through, and the fields already assigned keep their new values.
		/// </summary>
		public void Load(DataRow row)
        {
            ArgumentHelper.AssertNotNull(row, "row");

            occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)Convert.ToInt32(row["occurrence_type"].ToString());
            occurrence.Every = Convert.ToInt32(row["every"].ToString());
            occurrence.DaysOfWeek = (DayOfWeek)Convert.ToInt32(row["days_of_week"].ToString());
            // Convert.ToBoolean on text accepts "True" or "False" in any letter case, which is
            // what a boolean column value yields from ToString.
            occurrence.UseSameDayPerMonth = Convert.ToBoolean(row["use_same_day_per_month"].ToString());
            occurrence.DayOfMonth = Convert.ToInt32(row["day_of_month"].ToString());
            occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)Convert.ToInt32(row["monthly_occurrence_ordinal"].ToString());
            occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)Convert.ToInt32(row["monthly_occurrence_ordinal_type"].ToString());
            frequency.OncePerDay = Convert.ToBoolean(row["once_per_day"].ToString());
            frequency.StartTime = DateTime.Parse(row["start_time"].ToString());
            frequency.EndTime = DateTime.Parse(row["end_time"].ToString());
            frequency.TimesPerDay = Convert.ToInt32(row["times_per_day"].ToString());
            frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)Convert.ToInt32(row["times_per_day_timeframe"].ToString());
            hasEndDate = Convert.ToBoolean(row["has_end_date"].ToString());
            // DateTime.Parse returns an Unspecified kind, which ToLocalTime treats as UTC, so the
            // UTC value stored by Save comes back as local time. Writing the fields directly keeps
            // the loaded time of day.
            activeStartDate = DateTime.Parse(row["active_start_date"].ToString()).ToLocalTime();
            activeEndDate = DateTime.Parse(row["active_end_date"].ToString()).ToLocalTime();
        }

		/// <summary>
		/// Reads the reader's current row, which the caller must already have advanced with Read.
		/// Each value is unboxed directly, so the column type must match the cast exactly: an int
		/// for the Int32 and enum casts, bit for Boolean, and datetime for DateTime. A DBNull or
		/// any other type throws InvalidCastException.
		/// </summary>
		public void Load(SqlDataReader reader)
        {
            ArgumentHelper.AssertNotNull(reader, "reader");

            occurrence.OccurrenceType = (SqlJobScheduleOccurrenceType)reader["occurrence_type"];
            occurrence.Every = (Int32)reader["every"];
            occurrence.DaysOfWeek = (DayOfWeek)reader["days_of_week"];
            occurrence.UseSameDayPerMonth = (Boolean)reader["use_same_day_per_month"];
            occurrence.DayOfMonth = (Int32)reader["day_of_month"];
            occurrence.MonthlyOccurrenceOrdinal = (SqlJobScheduleMonthlyOccurrenceOrdinal)reader["monthly_occurrence_ordinal"];
            occurrence.MonthlyOccurrenceOrdinalType = (SqlJobScheduleMonthlyOccurrenceOrdinalType)reader["monthly_occurrence_ordinal_type"];
            frequency.OncePerDay = (Boolean)reader["once_per_day"];
            frequency.StartTime = (DateTime)reader["start_time"];
            frequency.EndTime = (DateTime)reader["end_time"];
            frequency.TimesPerDay = (Int32)reader["times_per_day"];
            frequency.TimesPerDayTimeframe = (SqlJobScheduleDailyFrequencyTimeframe)reader["times_per_day_timeframe"];
            hasEndDate = (Boolean)reader["has_end_date"];
            // Same UTC-to-local step as the DataRow overload. A value read from a datetime column
            // has Unspecified kind, so it is treated as UTC.
            activeStartDate = ((DateTime)reader["active_start_date"]).ToLocalTime();
            activeEndDate = ((DateTime)reader["active_end_date"]).ToLocalTime();
        }

		/// <summary>
		/// Returns false for null or for an object that is not a schedule. A
		/// PolicyOperationSchedule compares as a plain schedule, since it adds no fields of its
		/// own.
		/// </summary>
		public override bool Equals(Object obj)
        {
            PolicySchedule other = obj as PolicySchedule;
            if (other == null)
            {
                return false;
            }
            else
            {
                return this.Equals(other);
            }
        }

		public override int GetHashCode()
        {
            // Built from values that Equals compares, so equal schedules hash alike.
            return activeStartDate.GetHashCode() ^ activeEndDate.GetHashCode() ^ hasEndDate.GetHashCode();
        }

		/// <summary>
		/// Builds one sentence in three parts: the day, week or month pattern, then the times
		/// within a day, then the active date range. For example, Daily with Every 2, once per day
		/// at 09:00 and no end date gives "every 2 days, at " plus the short time, then ".
		/// Schedule will be used starting on " plus the start date.
		/// </summary>
		public override String ToString()
        {
            if (occurrence.OccurrenceType == SqlJobScheduleOccurrenceType.OnDemand)
            {
                return "Not Scheduled";
            }

            StringBuilder strb = new StringBuilder();

            // On demand has already returned above. Any other type not listed here adds no leading
            // phrase and goes straight to the times.
            switch (occurrence.OccurrenceType)
            {
                case SqlJobScheduleOccurrenceType.Daily:
                    if (occurrence.Every == 1)
                    {
                        strb.Append("every day, ");
                    }
                    else
                    {
                        strb.AppendFormat("every {0} days, ", occurrence.Every);
                    }
                    break;
                case SqlJobScheduleOccurrenceType.Weekly:
                    if (occurrence.Every == 1)
                    {
                        // DaysOfWeek is printed through the enum's own formatting of the stored
                        // integer.
                        strb.AppendFormat("every week on {0}, ", occurrence.DaysOfWeek);
                    }
                    else
                    {
                        strb.AppendFormat("every {0} weeks on {1}, ", occurrence.Every, occurrence.DaysOfWeek);
                    }
                    break;
                case SqlJobScheduleOccurrenceType.Monthly:
                    if (occurrence.UseSameDayPerMonth)
                    {
                        if (occurrence.Every == 1)
                        {
                            strb.AppendFormat("every month on day {0} of that month, ", occurrence.DayOfMonth);
                        }
                        else
                        {
                            strb.AppendFormat("every {0} months on day {1} of that month, ", occurrence.Every, occurrence.DayOfMonth);
                        }
                    }
                    else
                    {
                        if (occurrence.Every == 1)
                        {
                            // The ordinal text comes from monthlyOrdinals. For example, Third
                            // gives "every month on the 3rd " followed by the ordinal type's enum
                            // name.
                            strb.AppendFormat("every month on the {0} {1} of that month, ", monthlyOrdinals[occurrence.MonthlyOccurrenceOrdinal], occurrence.MonthlyOccurrenceOrdinalType);
                        }
                        else
                        {
                            strb.AppendFormat("every {0} months on the {1} {2} of that month, ", occurrence.Every, monthlyOrdinals[occurrence.MonthlyOccurrenceOrdinal], occurrence.MonthlyOccurrenceOrdinalType);
                        }
                    }
                    break;
            }

            if (frequency.OncePerDay)
            {
                strb.AppendFormat("at {0}", frequency.StartTime.ToShortTimeString());
            }
            else
            {
                strb.AppendFormat("every {0} {1}{2} between {3} and {4}",
                    frequency.TimesPerDay, timeFrames[frequency.TimesPerDayTimeframe],
                    frequency.TimesPerDay == 1 ? String.Empty : "s",
                    frequency.StartTime.ToShortTimeString(),
                    frequency.EndTime.ToShortTimeString());
            }

            // The {0:d} format prints the current culture's short date form. The end date is
            // printed only when hasEndDate is set.
            if (!hasEndDate)
            {
                strb.AppendFormat(".  Schedule will be used starting on {0:d}.", activeStartDate);
            }
            else
            {
                strb.AppendFormat(".  Schedule will be used between {0:d} and {1:d}.", activeStartDate, activeEndDate);
            }


            return strb.ToString();

        }

        #endregion

        #region IEquatable Members

        /// <summary>
        /// Delegates the frequency and occurrence parts to their own Equals and compares the three
        /// date fields exactly. Two schedules whose end dates differ count as unequal even when
        /// neither has hasEndDate set.
        /// </summary>
        public bool Equals(PolicySchedule other)
        {
            if (other == null)
            {
                return false;
            }
            return this.frequency.Equals(other.frequency) &&
                    this.occurrence.Equals(other.occurrence) &&
                    this.activeEndDate.Equals(other.activeEndDate) &&
                    this.activeStartDate.Equals(other.activeStartDate) &&
                    this.hasEndDate.Equals(other.hasEndDate);
        }

        #endregion
    }

    /// <summary>
    /// Adds a typed Clone and a method that copies the schedule into the fields of a
    /// PolicyJobScheduleInfo.
    /// </summary>
    public sealed class PolicyOperationSchedule : PolicySchedule
    {
        #region Constructors

        public PolicyOperationSchedule()
            : base()
        {
        }

        /// <summary>
        /// Reached only through Clone. It chains to the base copy constructor that clones the owned
        /// objects.
        /// </summary>
        private PolicyOperationSchedule(PolicyOperationSchedule original)
            : base(original)
        {

        }

        #endregion

        #region Public Methods

		/// <summary>
		/// Overwrites fields of info in place. Any field a branch does not set keeps its earlier
		/// value on info, such as ActiveEndDate when there is no end date, or the recurrence fields
		/// for a daily schedule.
		/// </summary>
		public void UpdateJobScheduleInfo(PolicyJobScheduleInfo info)
        {
            info.Name = "Melretro SQLsafe policy job schedule.";
            // Dates and times are packed into integers by formatting and then parsing. A time of
            // 14:30:05 becomes 143005, and a date becomes its eight yyyyMMdd digits as one number.
            // The start time comes from the frequency, not from activeStartDate's time of day.
            info.ActiveStartDate = Int32.Parse(this.activeStartDate.ToString("yyyyMMdd"));
            info.ActiveStartTime = Int32.Parse(this.frequency.StartTime.ToString("HHmmss"));

            if (this.hasEndDate)
            {
                info.ActiveEndDate = Int32.Parse(this.activeEndDate.ToString("yyyyMMdd"));
            }

            switch (this.occurrence.OccurrenceType)
            {
                #region Type Daily
                // Each occurrence type writes its own Frequencytype code. Daily puts the day step
                // in FrequencyInterval, while weekly and monthly put the step between runs in
                // FrequencyRecurrenceFactor.
                case SqlJobScheduleOccurrenceType.Daily:
                    info.Frequencytype = 4;
                    info.FrequencyInterval = this.occurrence.Every;
                    break;
                #endregion
                #region Type Weekly
                case SqlJobScheduleOccurrenceType.Weekly:
                    info.Frequencytype = 8;
                    // The DaysOfWeek value is passed as its integer, unchanged.
                    info.FrequencyInterval = (int)this.occurrence.DaysOfWeek;
                    info.FrequencyRecurrenceFactor = this.occurrence.Every;
                    break;
                #endregion
                #region Type Monthly
                case SqlJobScheduleOccurrenceType.Monthly:
                    if (this.occurrence.UseSameDayPerMonth)
                    {
                        info.Frequencytype = 16;
                        info.FrequencyInterval = this.occurrence.DayOfMonth;
                        info.FrequencyRecurrenceFactor = this.occurrence.Every;
                    }
                    else
                    {
                        info.Frequencytype = 32;
                        // The ordinal type's integer is raised by one before it is sent, so an
                        // ordinal type whose value is 0 is sent as 1.
                        info.FrequencyInterval = (int)this.occurrence.MonthlyOccurrenceOrdinalType + 1;
                        info.FrequencyRecurrenceFactor = this.occurrence.Every;
                        // The ordinal is turned into a power of two. An ordinal whose value is 0
                        // gives 1, 2 gives 4, and 4 gives 16.
                        info.FrequencyRelativeInterval = Convert.ToInt32(Math.Pow(2, (int)this.occurrence.MonthlyOccurrenceOrdinal));
                    }
                    break;
                #endregion
                #region Type On Demand
                case SqlJobScheduleOccurrenceType.OnDemand:
                    info.Frequencytype = 0;
                    break;
                #endregion
            }

            // An end time and a sub-day interval are set only for repeating schedules. A Days
            // timeframe matches neither inner branch and leaves FrequencySubdayType as it was.
            if (!this.frequency.OncePerDay)
            {
                info.ActiveEndTime = Int32.Parse(this.frequency.EndTime.ToString("HHmmss"));
                info.FrequencySubdayInterval = this.frequency.TimesPerDay;

                if (this.frequency.TimesPerDayTimeframe == SqlJobScheduleDailyFrequencyTimeframe.Minutes)
                {
                    info.FrequencySubdayType = 4;
                }
                else
                {
                    if (this.frequency.TimesPerDayTimeframe == SqlJobScheduleDailyFrequencyTimeframe.Hours)
                    {
                        info.FrequencySubdayType = 8;
                    }
                }
            }
            else
            {
                // Once per day leaves ActiveEndTime and FrequencySubdayInterval untouched on info.
                info.FrequencySubdayType = 1;
            }
        }

		/// <summary>
		/// The returned schedule has its own cloned occurrence and frequency, so changes to the
		/// clone never reach this instance.
		/// </summary>
		public PolicyOperationSchedule Clone()
        {
            return new PolicyOperationSchedule(this);
        }
        #endregion
    }

    /// <summary>
	/// Base class from which all policy job objects are derived from.
	/// </summary>
	[Serializable]
    public abstract class PolicyJobBase
    {
        #region Constants

        protected const string paramJobName = "job_name";
        protected const string paramJobId = "job_id";

        #endregion

        #region Data members

		protected string spHelpCommand;

		protected string spDeleteCommand;

		protected string spAddCommand;

		protected string spUpdateCommand;

        #endregion

        #region Constructors

        public PolicyJobBase()
        {
        }

        #endregion

        #region Abstract methods

		/// <summary>
		/// Save, Update, Load, Delete and CheckExistence each check this first and throw
		/// ApplicationException when it is null, before any connection is opened.
		/// </summary>
		public abstract SqlServerConnectionInfo ConnectionInfo { get; set; }

		/// <summary>
		/// Each hook receives an open connection that the calling method disposes as soon as the
		/// hook returns, so an implementation must not keep it.
		/// </summary>
		protected abstract void SaveData(SqlConnection connection);

		protected abstract void UpdateData(SqlConnection connection);

		protected abstract void LoadData(SqlConnection connection);

		protected abstract void DeleteData(SqlConnection connection);

		protected abstract PolicyJobExistenceType CheckExistenceData(SqlConnection connection);

		public abstract bool Equals<T>(T info) where T : PolicyJobBase;

        #endregion

        #region Public methods

		/// <summary>
		/// A null ConnectionInfo throws. Any failure in opening the connection or in SaveData is
		/// logged at debug level and thrown on to the caller.
		/// </summary>
		public void Save()
        {
            if (ConnectionInfo == null)
            {
                throw new ApplicationException("PolicyJobInfo.Save(): connectionInfo cannot be null.");
            }

            try
            {
                // Each call opens and disposes its own connection, so Save, Update, Load and
                // Delete share no connection or transaction with one another.
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    SaveData(connection);
                }
            }
            catch (Exception error)
            {
                Logger.Debug("PolicyJobInfo.Save: " + error.Message);
                throw;
            }
        }

		/// <summary>
		/// Follows the same pattern as Save, with UpdateData as the hook. The bare throw rethrows
		/// the original exception with its stack trace kept.
		/// </summary>
		public void Update()
        {
            if (ConnectionInfo == null)
            {
                throw new ApplicationException("PolicyJobInfo.Update(): connectionInfo cannot be null.");
            }

            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    UpdateData(connection);
                }
            }
            catch (Exception error)
            {
                Logger.Debug("PolicyJobInfo.Update: " + error.Message);
                throw;
            }
        }

		/// <summary>
		/// Follows the same pattern as Save, with LoadData as the hook.
		/// </summary>
		public void Load()
        {
            if (ConnectionInfo == null)
            {
                throw new ApplicationException("PolicyJobInfo.Load(): connectionInfo cannot be null.");
            }

            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    LoadData(connection);
                }
            }
            catch (Exception error)
            {
                Logger.Debug("PolicyJobInfo.Load: " + error.Message);
                throw;
            }
        }

		/// <summary>
		/// Follows the same pattern as Save, with DeleteData as the hook.
		/// </summary>
		public void Delete()
        {
            if (ConnectionInfo == null)
            {
                throw new ApplicationException("PolicyJobInfo.Delete(): connectionInfo cannot be null.");
            }

            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    DeleteData(connection);
                }
            }
            catch (Exception error)
            {
                Logger.Debug("PolicyJobInfo.Delete: " + error.Message);
                throw;
            }
        }

        #endregion

        #region Helper methods

		/// <summary>
		/// Returns default(T) for a null row or for a null or DBNull cell: 0 for an int, null for a
		/// string. Otherwise the cell is cast directly. For value types this is an unboxing that
		/// needs the exact stored type, so reading a smallint column as int throws
		/// InvalidCastException. An unknown column name throws ArgumentException from the row
		/// indexer.
		/// </summary>
		protected static T ReadColumn<T>(string colName, DataRow row)
        {
            if (row == null || row[colName] == null || row[colName] is DBNull)
            {
                return default(T);
            }
            else
            {
                return (T)row[colName];
            }
        }

		/// <summary>
		/// Null, empty and strings at or under the limit pass through unchanged. A longer string
		/// either throws, with its full text in the message, or is cut in place through ref. For
		/// example, with a length of 5, "abcdefgh" becomes "abcde".
		/// </summary>
		protected static void EnforceLength(ref string property, int length, bool throwOnError)
        {
            if (!String.IsNullOrEmpty(property) && property.Length > length)
            {
                if (throwOnError)
                {
                    throw new ApplicationException(String.Format("Property is too long.  '{0}' cannot exceed {1} characters in length.", property, length));
                }

                property = property.Substring(0, length);
            }
        }

        #endregion
    }

    /// <summary>
	/// SqlCommandBuilder class.
	/// Encapsulates a SqlConnection and a list of parameters to simplify the
    /// syntax needed to execute stored procedures or tsql against a SQL server.
	/// </summary>
	public sealed class SqlCommandBuilder : IDisposable
    {
        //
        // The connection this SqlCommandBuilder instance will use to execute
        // commands.  This connection will be disposed when this object is disposed.
        //
        private SqlConnection conn;

        //
        // List of parameters that will be passed in to procedures.  This list can be cleared with Clear().
        //
        private List<SqlParameter> parameters = new List<SqlParameter>();

        //
        // Dispose marker.
        //
        private volatile bool isDisposed = false;

        #region Construction and Destruction

        /// <summary>
        /// Constructor
		/// </summary>
		public SqlCommandBuilder(SqlConnection connection)
        {
            // The builder takes over the connection it is given, and disposing the builder closes
            // it. The constructor neither opens the connection nor checks it for null.
            conn = connection;
        }

        /// <summary>
        /// Destructor
		/// </summary>
		~SqlCommandBuilder()
        {
            // The finalizer path passes false, so it never touches the connection, which is
            // another managed object and may already have been finalized. It only clears the
            // references and sets the flag.
            Dispose(false);
        }

        #endregion

        #region Add parameter methods

        /// <summary>
        /// Adds a string parameter.  Returns null if the string is null or empty.
		/// </summary>
		public SqlParameter AddParam(string param, string paramName)
        {
            // Every public member checks this flag first, so any call after disposal throws
            // ObjectDisposedException.
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // A null or empty string adds nothing and returns null, so the procedure call goes out
            // without that parameter.
            if (string.IsNullOrEmpty(param))
                return null;

            return AddParam(param, paramName, DbType.String, ParameterDirection.Input);
        }
        
        /// <summary>
        /// Adds an integer parameter.  Returns null if the integer is negative.
		/// </summary>
		public SqlParameter AddParam(int param, string paramName)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // A negative value is skipped in the same way. Zero is added.
            if (param < 0)
                return null;

            return AddParam(param, paramName, DbType.Int32, ParameterDirection.Input);
        }

        /// <summary>
        /// Adds a guid parameter.  Returns null if the guid is Guid.Empty.
		/// </summary>
		public SqlParameter AddParam(Guid param, string paramName)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // Forwards with the Input direction, so Guid.Empty is skipped.
            return AddParam(param, paramName, ParameterDirection.Input);
        }

        /// <summary>
        /// Adds a guid parameter with a direction attribute.  Returns null only if the guid is Guid.Empty and direction is set to input.
		/// </summary>
		public SqlParameter AddParam(Guid param, string paramName, ParameterDirection direction)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // Any direction other than Input adds the parameter even for Guid.Empty, so an output
            // guid can be registered with an empty value.
            if (param == Guid.Empty && direction == ParameterDirection.Input)
                return null;

            return AddParam(param, paramName, DbType.Guid, direction);
        }

        /// <summary>
        /// Adds a boolean parameter.
		/// </summary>
		public SqlParameter AddParam(bool param, string paramName)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            return AddParam(param, paramName, DbType.Boolean, ParameterDirection.Input);
        }

        /// <summary>
        /// Helper function.  Does the actual work of creating the param.
		/// </summary>
		private SqlParameter AddParam<T>(T value, string paramName, DbType dbType, ParameterDirection direction)
        {
            // A name without a leading @ gets one, so "job_id" becomes "@job_id". The parameter
            // joins the shared list and stays there for every later execution until Clear is
            // called. The returned object is the one held in the list, so its Value can be read
            // after the call.
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            if (!paramName.StartsWith("@"))
                paramName = "@" + paramName;

            SqlParameter param = new SqlParameter(paramName, dbType);
            param.Value = value;
            param.Direction = direction;

            parameters.Add(param);

            return param;
        }

        #endregion

        #region Execution methods

        /// <summary>
        /// Executes a stored procedure and returns a DataTable in case the result is needed.
        /// Returns null if no data is returned.
		/// </summary>
		public DataTable ExecuteStoredProc(string procName)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // Runs with every parameter gathered so far. An empty result becomes null, so callers
            // must check for null rather than test Rows.Count.
            DataTable dt = SqlServerHelper.ExecuteStoredProcedureQuery(conn, procName, parameters.ToArray());

            if (dt == null || dt.Rows.Count == 0)
                return null;

            return dt;
        }

        /// <summary>
        /// Executes a non-query stored procedure.
		/// </summary>
		public void ExecuteStoredProcNonQuery(string procName)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // Runs with the gathered parameters and disposes the resulting table unread.
            using (SqlServerHelper.ExecuteStoredProcedureQuery(conn, procName, parameters.ToArray()))
            {
            }
        }

        /// <summary>
        /// Executes a scalar query expecting type T
		/// </summary>
		public T ExecuteScalarQuery<T>(string tsql)
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // The gathered parameters are not passed; tsql runs as given. The result is cast
            // straight to T, so T must match the returned type, and a null or DBNull result fails
            // the cast when T is a value type.
            return (T)SqlServerHelper.ExecuteScalar(conn, tsql, new SqlParameter[] { });
        }

        #endregion

        #region Cleanup methods

        /// <summary>
        /// Clears the list of parameters.
		/// </summary>
		public void Clear()
        {
            if (this.isDisposed)
                throw new ObjectDisposedException("SqlCommandBuilder");

            // Needed between executions that use different parameter sets, because the list
            // otherwise keeps growing.
            parameters.Clear();
        }

        /// <summary>
        /// Dispose pattern implementation.
		/// </summary>
		void IDisposable.Dispose()
        {
            // Dispose is implemented explicitly, so it is reached through a using block or an
            // IDisposable cast. SuppressFinalize keeps the finalizer from running once disposal is
            // done.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern implementation.
		/// </summary>
		private void Dispose(bool disposing)
        {
            if (!this.isDisposed)
            {
                if (disposing)
                {
                    // Any error from Close is swallowed, so disposal always completes and the
                    // instance is always marked disposed.
                    try
                    {
                        if (conn != null)
                        {
                            conn.Close();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                
                // Clearing the references and setting the flag happen on both the dispose and
                // finalizer paths. Because the flag is checked first, a second call does nothing.
                conn = null;
                parameters = null;
                
                this.isDisposed = true;
            }
        }
        
        #endregion
    }

	/// <summary>
	/// A part of a policy job that holds no connection or identity of its own. Its connection, job
	/// name, id, operation type and instance all come from the parent PolicyJobInfo, which must not
	/// be null for these members to work.
	/// </summary>
	[Serializable]
    public abstract class PolicyJobPart : PolicyJobBase
    {
        #region Data members

		private readonly PolicyJobInfo parent;

		/// <summary>
		/// Starts as Exists and changes only through the setter or a successful CheckExistence.
		/// </summary>
		private PolicyJobExistenceType existence = PolicyJobExistenceType.Exists;

        #endregion

        #region Constructors

        public PolicyJobPart(PolicyJobInfo parent)
        {
            this.parent = parent;
        }

        #endregion

        #region Public methods

		public override SqlServerConnectionInfo ConnectionInfo
        {
            get
            {
                return this.parent.ConnectionInfo;
            }
            set
            {
                // Writes to the parent, so every part of the same parent sees the new connection.
                this.parent.ConnectionInfo = value;
            }
        }

		public PolicyJobInfo Parent
        {
            get
            {
                return this.parent;
            }
        }

		public PolicyJobExistenceType ExistenceType
        {
            get
            {
                return existence;
            }
            set
            {
                existence = value;
            }
        }

		public string ExistenceTypeString
        {
            get
            {
                // Any value not listed here gives an empty string.
                switch (existence)
                {
                    case PolicyJobExistenceType.Exists:
                        return "Exists";
                    case PolicyJobExistenceType.ExistsMismatch:
                        return "Does not match";
                    case PolicyJobExistenceType.NotExists:
                        return "Does not exist";
                    case PolicyJobExistenceType.ExistsOtherPolicy:
                        return "Exists, part of another policy";
                }
                return String.Empty;
            }
        }

		public string JobName
        {
            get
            {
                return this.parent.JobName;
            }
        }

		public Guid JobId
        {
            get
            {
                return this.parent.JobId;
            }
        }

		public PolicyOperationType OperationType
        {
            get
            {
                return this.parent.OperationType;
            }
        }

		public BackupType BackupOperationType
        {
            get
            {
                return this.parent.BackupOperationType;
            }
        }

		public abstract PolicyJobDataType JobDataType { get; }

		public abstract string JobDataTypeString { get; }

		public PolicyInstanceInfo InstanceInfo
        {
            get
            {
                return this.parent.InstanceInfo;
            }
        }

		/// <summary>
		/// Uses the same null check and per-call connection as the base operations. It stores the
		/// hook's result, so ExistenceType reflects the latest successful check.
		/// </summary>
		public PolicyJobExistenceType CheckExistence()
        {
            if (ConnectionInfo == null)
            {
                throw new ApplicationException("PolicyJobInfo.CheckExistence(): connectionInfo cannot be null.");
            }

            // When the check fails, the error is logged and thrown on. ExistenceType is left
            // unchanged in that case.
            try
            {
                using (SqlConnection connection = SqlServerHelper.OpenConnection(ConnectionInfo))
                {
                    existence = CheckExistenceData(connection);
                    return existence;
                }
            }
            catch (Exception error)
            {
                Logger.Debug("PolicyJobInfo.CheckExistence: " + error.Message);
                throw;
            }
        }

		/// <summary>
		/// Builds a new SqlServerJobInfo on each call from the parent's server name, backup type,
		/// job id and job name. Changes made to it do not reach the parent.
		/// </summary>
		public SqlServerJobInfo GetSqlServerJobInfo()
        {
            return new SqlServerJobInfo(this.parent.InstanceInfo.SqlServerName, this.parent.BackupOperationType)
            {
                JobId = this.parent.JobId,
                JobName = this.parent.JobName
            };
        }
        #endregion
    }
}
