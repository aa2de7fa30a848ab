/*
 * Replaces any DateTime whose year is earlier than SqlDateTime.MinValue's year with
 * SqlDateTime.MinValue's date, keeping the time of day, so the value fits SQL Server's datetime
 * range. The same check runs on one dictionary entry, on a whole dictionary, on a list, and on
 * tuples whose second item is the value. Every overload changes its input in place and returns
 * nothing. For example, 0001-01-01 10:30:15.250 becomes 1753-01-01 10:30:15.250. Ticks below a
 * millisecond are dropped, and the Kind becomes Unspecified.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using DataAccessLibrary.DataAccess;
using DataAccessLibrary.Model.Base;
using DataAccessLibrary.Model.Base.Tuples;
using DataAccessLibrary.Utility.Base;

namespace DataAccessLibrary.Database.TableValues
{
    public class DateTimeUtility
    {
        public static DateTimeUtility Instance { get; } = new DateTimeUtility();

        internal DateTimeUtility() { }

        /// <summary>
        /// The key must exist, or the dictionary indexer throws KeyNotFoundException. Null values
        /// and values that are not DateTime are left as they are.
        /// </summary>
        public void ArrangeDateTimeValue(Dictionary<string, object> values, string key)
        {
            if (values[key] != null && values[key] is DateTime)
            {
                int year = ((DateTime)values[key]).Year;
                // Only the year is compared. That is enough because the minimum date is the first
                // day of its year, so any later date in that year is already in range.
                if (year <
                    SqlDateTime.MinValue.Value.Year)
                {
                    values[key] = new DateTime(SqlDateTime.MinValue.Value.Year,
                        SqlDateTime.MinValue.Value.Month,
                        SqlDateTime.MinValue.Value.Day, ((DateTime)values[key]).Hour, ((DateTime)values[key]).Minute, ((DateTime)values[key]).Second, ((DateTime)values[key]).Millisecond);
                }
            }
        }


        /// <summary>
        /// Writing through the indexer during a foreach over Keys can invalidate the enumerator. So
        /// after each replacement the loop breaks and starts a new pass. It stops after the first
        /// pass that changes nothing, which costs one extra pass per replaced value.
        /// </summary>
        public void ArrangeDateTimeValue(Dictionary<string, object> values)
        {
            bool changed;
            do
            {
                changed = false;
                foreach (string key in values.Keys)
                {
                    if (values[key] != null && values[key] is DateTime)
                    {
                        int year = ((DateTime)values[key]).Year;
                        if (year <
                            SqlDateTime.MinValue.Value.Year)
                        {
                            values[key] = new DateTime(SqlDateTime.MinValue.Value.Year,
                                SqlDateTime.MinValue.Value.Month,
                                SqlDateTime.MinValue.Value.Day, ((DateTime)values[key]).Hour, ((DateTime)values[key]).Minute, ((DateTime)values[key]).Second, ((DateTime)values[key]).Millisecond);
                            changed = true;
                            break;
                        }
                    }
                }
            } while (changed);
        }

        /// <summary>
        /// Entries are replaced by index, so the list keeps its length and order.
        /// </summary>
        public void ArrangeDateTimeValue(List<object> values)
        {
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] != null && values[i] is DateTime )
                {
                    int year = ((DateTime)values[i]).Year;
                    if (year <
                        SqlDateTime.MinValue.Value.Year)
                    {
                        values[i] = new DateTime(SqlDateTime.MinValue.Value.Year,
                            SqlDateTime.MinValue.Value.Month,
                            SqlDateTime.MinValue.Value.Day, ((DateTime)values[i]).Hour, ((DateTime)values[i]).Minute, ((DateTime)values[i]).Second, ((DateTime)values[i]).Millisecond);
                    }
                }
            }
        }

        /// <summary>
        /// Null tuples are skipped. The new value is written back into the tuple's Item2, so the
        /// caller's tuples see the change.
        /// </summary>
        public void ArrangeDateTimeValue(params WritableTuplet<string, object>[] values)
        {
            foreach (WritableTuplet<string, object> tup in values)
            {
                if (tup != null && tup.Item2 != null && tup.Item2 is DateTime)
                {
                    int year = ((DateTime)tup.Item2).Year;
                    if (year <
                        SqlDateTime.MinValue.Value.Year)
                    {
                        tup.Item2 = new DateTime(SqlDateTime.MinValue.Value.Year,
                            SqlDateTime.MinValue.Value.Month,
                            SqlDateTime.MinValue.Value.Day, ((DateTime)tup.Item2).Hour, ((DateTime)tup.Item2).Minute, ((DateTime)tup.Item2).Second, ((DateTime)tup.Item2).Millisecond);
                    }
                }
            }
        } 

    }
}
