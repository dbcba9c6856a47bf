using System;
using System.Globalization;

namespace EquipmentHub.FaultCapture
{
    public static class ExtractDate
    {
        /// <summary>
        /// Tries every 19-character window in turn and returns the first that parses. Names shorter
        /// than 19 characters go straight to the fallback.
        /// </summary>
        public static DateTime GetDate(string filename)
        {
            try
            {
                // Define the format of the DateTime string
                string format = "yyyy_MM_dd HH_mm_ss";
                // Iterate through all substrings of filename with the same length as the format
                int formatLength = format.Length;
                for (int i = 0; i <= filename.Length - formatLength; i++)
                {
                    // Extract the substring
                    string subString = filename.Substring(i, formatLength);

                    // Try to parse the substring using the defined format
                    if (DateTime.TryParseExact(subString, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
                    {
                        return parsedDate; // Return the first successfully parsed date
                    }
                }

                // If no valid date is found, return the default date
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
            catch (Exception)
            {
                // A null filename throws on Length and ends up here, returning the same epoch
                // fallback.
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
        }
    }
}
