/*
 * Converts between Unix timestamps, held as decimal strings of seconds, and UTC DateTime values in
 * both directions.
 */
namespace RalraDor.Network.CommonLibrary
{
using System;

public class DateConverter
{
    public static DateTime UtcTimeStampStringToUTCDate(string utcTimeStampAsString)
    {
        Int64 unixTimestamp = Int64.Parse(utcTimeStampAsString);

        DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
        dtDateTime = dtDateTime.AddSeconds(unixTimestamp);
        return dtDateTime;
    }

    public static string UTCDateToUtcTimeStampAsString(DateTime utcDate)
    {
        // Subtract ignores DateTimeKind, and the cast truncates fractional seconds, so 90.7
        // seconds past the epoch becomes "90".
        Int64 unixTimestamp = (Int64)(utcDate.Subtract(new DateTime(1970, 1, 1))).TotalSeconds;
        return unixTimestamp.ToString();
    }


}
}
