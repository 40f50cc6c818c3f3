/*
 * Describes the within-day part of a SQL job schedule: either one run per day or repeated runs
 * between a start and an end time, with a repeat count and a time unit. It is a mutable value with
 * field-by-field equality and a private copy constructor behind Clone.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public class SqlJobScheduleFrequency : IEquatable<SqlJobScheduleFrequency>
    {
        private bool oncePerDay;
        private DateTime endTime;
        private DateTime startTime;
        private int timesPerDay;
        private SqlJobScheduleDailyFrequencyTimeframe timesPerDayTimeframe;
        #region constructor
        public SqlJobScheduleFrequency()
        {
            // The defaults cover the whole of today, 00:00:00 to 23:59:59, with one run per day.
            // The date part comes from DateTime.Now and Equals compares full DateTime values, so
            // two default instances built on different days are not equal.
            DateTime now = DateTime.Now;
            endTime = new DateTime(now.Year, now.Month, now.Day, 23, 59, 59);
            oncePerDay = true;
            startTime = new DateTime(now.Year, now.Month, now.Day, 0, 0, 0);
            timesPerDay = 1;
            timesPerDayTimeframe = SqlJobScheduleDailyFrequencyTimeframe.Hours;
        } 
        #endregion

		/// <summary>
		/// Copy ctor
		/// </summary>
		/// <param name="original"></param>
		private SqlJobScheduleFrequency(SqlJobScheduleFrequency original)
		{
			// Copies every field; all are value types, so the clone shares no state with the
			// original.
			endTime = original.endTime;
			oncePerDay = original.oncePerDay;
			startTime = original.startTime;
			timesPerDay = original.timesPerDay;
			timesPerDayTimeframe = original.timesPerDayTimeframe;
		}

		public bool OncePerDay
        {
            get { return oncePerDay; }
            set { oncePerDay = value; }
        }

        public DateTime StartTime
        {
            get { return startTime; }
            set { startTime = value; }
        }

        public DateTime EndTime
        {
            get { return endTime; }
            set { endTime = value; }
        }

        public int TimesPerDay
        {
            get { return timesPerDay; }
            set { timesPerDay = value; }
        }

        public SqlJobScheduleDailyFrequencyTimeframe TimesPerDayTimeframe
        {
            get { return timesPerDayTimeframe; }
            set { timesPerDayTimeframe = value; }
        }

        public SqlJobScheduleFrequency Clone()
        {
            return new SqlJobScheduleFrequency(this);
        }

		public override bool Equals(object obj)
		{
			var comparee = obj as SqlJobScheduleFrequency;
			if(comparee == null)
				return false;

			return Equals(comparee);
		}

		public override int GetHashCode()
		{
			// Each field's hash is shifted 4 bits further than the previous one before the XOR, so
			// equal values in different fields are less likely to cancel. It uses the same five
			// fields as Equals, so equal objects hash alike, but changing any field changes the
			// hash.
			return ( endTime.GetHashCode()
				^ (oncePerDay.GetHashCode() << 4)
				^ (startTime.GetHashCode() << 8)
				^ (timesPerDay.GetHashCode() << 12)
				^ (timesPerDayTimeframe.GetHashCode() << 16) );
		}

		public bool Equals(SqlJobScheduleFrequency other)
		{
            if (other == null) return false;
			return endTime.Equals(other.EndTime) &&
                   oncePerDay.Equals(other.OncePerDay) &&
                   startTime.Equals(other.StartTime) &&
                   timesPerDay.Equals(other.TimesPerDay) &&
                   timesPerDayTimeframe.Equals(other.TimesPerDayTimeframe);
		}
	}
}
