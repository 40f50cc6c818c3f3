/*
 * Describes how often a SQL job schedule recurs: an occurrence type, an every-N interval, a day of
 * week, a UseSameDayPerMonth flag, a day of month and a monthly ordinal with its weekday type.
 * Like the frequency class it is a mutable value with a private copy constructor behind Clone, and
 * equality and hashing over all seven fields.
 */
using System;

namespace Melretro.SQLsafe.Shared.Application.Policy
{
    public class SqlJobScheduleOccurrence : IEquatable<SqlJobScheduleOccurrence>
    {
        private SqlJobScheduleOccurrenceType occurrenceType;
        private int every;
        private DayOfWeek daysOfWeek;
        private bool useSameDayPerMonth;
        private int dayOfMonth;
        private SqlJobScheduleMonthlyOccurrenceOrdinal monthlyOccurrenceOrdinal;
        private SqlJobScheduleMonthlyOccurrenceOrdinalType monthlyOccurrenceOrdinalType;

        public SqlJobScheduleOccurrence()
		{
			// Defaults to weekly, every 1, on Sunday. The monthly fields are filled too (day 1,
			// First, Sunday), so they hold usable values if the occurrence type is changed later.
			occurrenceType = SqlJobScheduleOccurrenceType.Weekly;
            every = 1;
            daysOfWeek = DayOfWeek.Sunday;
            useSameDayPerMonth = true;
            dayOfMonth = 1;
            monthlyOccurrenceOrdinal = SqlJobScheduleMonthlyOccurrenceOrdinal.First;
            monthlyOccurrenceOrdinalType = SqlJobScheduleMonthlyOccurrenceOrdinalType.Sunday;
		}

		/// <summary>
		/// Copy ctor
		/// </summary>
		/// <param name="original"></param>
		private SqlJobScheduleOccurrence(SqlJobScheduleOccurrence original)
		{
			// Copies every field; all are value types, so the clone shares no state with the
			// original.
			dayOfMonth = original.dayOfMonth;
			daysOfWeek = original.daysOfWeek;
			every = original.every;
			monthlyOccurrenceOrdinal = original.monthlyOccurrenceOrdinal;
			monthlyOccurrenceOrdinalType = original.monthlyOccurrenceOrdinalType;
			occurrenceType = original.occurrenceType;
			useSameDayPerMonth = original.useSameDayPerMonth;
		}

		public SqlJobScheduleOccurrenceType OccurrenceType
        {
            get { return occurrenceType; }
            set { occurrenceType = value; }
        }

        public int Every
        {
            get { return every; }
            set { every = value; }
        }

        public DayOfWeek DaysOfWeek
        {
            get { return daysOfWeek; }
            set { daysOfWeek = value; }
        }

        public bool UseSameDayPerMonth
        {
            get { return useSameDayPerMonth; }
            set { useSameDayPerMonth = value; }
        }

        public int DayOfMonth
        {
            get { return dayOfMonth; }
            set { dayOfMonth = value; }
        }

        public SqlJobScheduleMonthlyOccurrenceOrdinal MonthlyOccurrenceOrdinal
        {
            get { return monthlyOccurrenceOrdinal; }
            set { monthlyOccurrenceOrdinal = value; }
        }

        public SqlJobScheduleMonthlyOccurrenceOrdinalType MonthlyOccurrenceOrdinalType
        {
            get { return monthlyOccurrenceOrdinalType; }
            set { monthlyOccurrenceOrdinalType = value; }
        }

        public SqlJobScheduleOccurrence Clone()
        {
            return new SqlJobScheduleOccurrence(this);
        }

		public override bool Equals(object obj)
		{
            var comparee = obj as SqlJobScheduleOccurrence;
            if (comparee == null)
                return false;

            return Equals(comparee);
		}

		public override int GetHashCode()
		{
			// Shifts each field's hash by 4 more bits, from 0 up to 24, before the XOR. The seven
			// fields are the same ones Equals compares, so equal objects give equal hashes.
			return ( dayOfMonth.GetHashCode() 
				^ (daysOfWeek.GetHashCode() << 4) 
				^ (every.GetHashCode() << 8 ) 
				^ (monthlyOccurrenceOrdinal.GetHashCode() << 12) 
				^ (monthlyOccurrenceOrdinalType.GetHashCode() << 16) 
				^ (occurrenceType.GetHashCode() << 20) 
				^ (useSameDayPerMonth.GetHashCode() << 24) );
		}

		public bool Equals(SqlJobScheduleOccurrence other)
		{
            if (other == null) return false;
			// Compares all seven fields. Equals(object) forwards here after a type check, so null
			// or an object of another type is never equal.
			return dayOfMonth.Equals( other.DayOfMonth ) && 
			daysOfWeek.Equals( other.DaysOfWeek ) && 
			every.Equals( other.Every )  && 
			monthlyOccurrenceOrdinal.Equals( other.MonthlyOccurrenceOrdinal ) && 
			monthlyOccurrenceOrdinalType.Equals( other.MonthlyOccurrenceOrdinalType )  && 
			occurrenceType.Equals( other.OccurrenceType )  && 
			useSameDayPerMonth.Equals( other.UseSameDayPerMonth ) ;
		}
	}
}
