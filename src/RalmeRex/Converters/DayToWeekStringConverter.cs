/*
 * Formats the week that contains a bound date as a short range label, with month abbreviations
 * always in invariant English. It shortens the label when the start and end share a year or a
 * month. Non-date values leave the binding target untouched.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System.Globalization;
using static RalmeRex.Helpers.DateTimeExtensions;
using System;

namespace RalmeRex.Converters
{
    public sealed class DayToWeekStringConverter : IValueConverter
    {
#pragma warning disable RCS1163, IDE0060
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime currentDate)
            {
                // The week is anchored on Sunday through the StartOfWeek helper, and the end is
                // the sixth day after that start.
                var weekStartDate = currentDate.StartOfWeek(DayOfWeek.Sunday);
                var weekEndDate = weekStartDate.AddDays(6d);

                var weekStr = string.Empty;
                // A week that crosses New Year prints both years; otherwise the year is printed
                // only once, in front.
                if (weekStartDate.Year == weekEndDate.Year)
                {
                    // When the week stays in one month, the month is written once and the days are
                    // joined with no spaces: a week from the 3rd to the 9th of March gives "year,
                    // Mar 3-9".
                    if (weekStartDate.Month == weekEndDate.Month)
                    {
                        weekStr = $""
                            + $"{weekStartDate.Year}, "
                            + $"{weekStartDate.ToString("MMM", CultureInfo.InvariantCulture)} "
                            + $"{weekStartDate.Day}"
                            + $"-"
                            + $"{weekEndDate.Day}";
                    }
                    else
                    {
                        // When the week spans two months, both months are named and the halves are
                        // joined by " - ", for example "year, Mar 31 - Apr 6".
                        weekStr = $""
                            + $"{weekStartDate.Year}, "
                            + $"{weekStartDate.ToString("MMM", CultureInfo.InvariantCulture)} "
                            + $"{weekStartDate.Day} "
                            + $"-"
                            + $" "
                            + $"{weekEndDate.ToString("MMM", CultureInfo.InvariantCulture)} "
                            + $"{weekEndDate.Day}";
                    }
                }
                else
                {
                    // The cross-year form repeats the year before each half: "startYear, Dec 29 -
                    // endYear, Jan 4".
                    weekStr = $""
                            + $"{weekStartDate.Year.ToString()}, "
                            + $"{weekStartDate.ToString("MMM", CultureInfo.InvariantCulture)} "
                            + $"{weekStartDate.Day.ToString()} "
                            + $"-"
                            + $" "
                            + $"{weekEndDate.Year.ToString()}, "
                            + $"{weekEndDate.ToString("MMM", CultureInfo.InvariantCulture)} "
                            + $"{weekEndDate.Day.ToString()}";

                }
                return weekStr;
            }

            // Values that are not DateTime return DoNothing, so the target keeps its current text.
            return Avalonia.Data.BindingOperations.DoNothing;
        }
#pragma warning restore RCS1163

        /// <summary>
        /// This is display-only; a label cannot be parsed back into a date.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
