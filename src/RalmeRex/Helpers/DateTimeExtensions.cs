using System;

namespace RalmeRex.Helpers
{
    public static class DateTimeExtensions
    {
        // The date (midnight) of the first day of the week that holds this date.
        public static DateTime StartOfWeek(this DateTime date, DayOfWeek startOfWeek)
        {
            int diff = (7 + (date.DayOfWeek - startOfWeek)) % 7;
            return date.Date.AddDays(-diff);
        }
    }
}
