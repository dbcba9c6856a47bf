using System;
using System.Globalization;

namespace EquipmentHub.FaultCapture
{
    public static class ExtractDate
    {
        /// <summary>
        /// Returns the first substring anywhere in the name that parses as "yyyy_MM_dd HH_mm_ss";
        /// for example "cam_2023_05_01 14_03_22.png" gives 14:03:22 on that day. Otherwise it
        /// returns 1970-01-01 UTC.
        /// </summary>
        public static DateTime GetDate(string filename)
        {
            try
            {
                string dateFormat = "yyyy_MM_dd HH_mm_ss";
                int dateLength = dateFormat.Length;

                // Parse from the pattern wherever it appears in the name
                for (int i = 0; i <= filename.Length - dateLength; i++)
                {
                    string candidate = filename.Substring(i, dateLength);
                    if (DateTime.TryParseExact(candidate, dateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fileDate))
                    {
                        return fileDate;
                    }
                }

                // Not found: return a default date (January 1, 1970)
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
            catch (Exception)
            {
                // Handle exceptions and return default date
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
        }
    }
}
