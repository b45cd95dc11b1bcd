using System;
using System.Globalization;

namespace BRIVAZA
{
    /*
     * A warranty or born on date, kept and written as yyyyMMdd.
     * One that holds no date is written "00000000".
     */
    internal class HPSFDate
    {
        private const string format = "yyyyMMdd";
        // 20000101 is the BIOS born on date that reset() leaves: it counts as no date.
        private static readonly DateTime noDate = new DateTime(2000, 1, 1);
        private DateTime? date;

        public HPSFDate()
        {
        }

        public HPSFDate(DateTime date)
        {
            this.date = date;
        }

        public void setDate(string text)
        {
            date = isValidDate(text) ? DateTime.ParseExact(text, format, CultureInfo.InvariantCulture) : (DateTime?)null;
        }

        public DateTime getDate()
        {
            return date ?? DateTime.MinValue;
        }

        public void addDays(int days)
        {
            if (date.HasValue)
            {
                date = date.Value.AddDays(days);
            }
        }

        public override string ToString()
        {
            return date.HasValue ? date.Value.ToString(format, CultureInfo.InvariantCulture) : "00000000";
        }

        public bool isValidDate(string text)
        {
            DateTime parsed;
            return text != null && text.Length == format.Length &&
                DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) && parsed > noDate;
        }

        // The first day of the given week of the year, as setDate takes it.
        public static string weeksToDate(int year, int weeks)
        {
            return new DateTime(year, 1, 1).AddDays((weeks - 1) * 7).ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
