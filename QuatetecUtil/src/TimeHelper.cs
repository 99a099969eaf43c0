using System;
using System.IO;

namespace Quatetec.Util
{
/// <summary>
/// Converts between DateTime and Unix timestamps in seconds or milliseconds, and reads timestamps
/// from file names.
/// </summary>
public class TimeHelper
{
    public static long GetTimestamp(DateTime dt, bool bAddMilliseconds)
    {
        if (dt == DateTime.MinValue)
            return 0L;

        // DateTime.MinValue maps to 0. The millisecond form truncates to whole seconds and then
        // adds dt.Millisecond, so 1.5 s past the epoch gives 1500.
        return bAddMilliseconds ? (((long)(dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds)) * 1000L + dt.Millisecond) : (long)(dt.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);
    }

    public static DateTime GetDateTime(long nTimeStamp, bool bUseMilliseconds)
    {
        DateTime ret;

        if (bUseMilliseconds)
        {
            // The milliseconds go into the constructor and the whole seconds are added after. For
            // 1700000000123 that gives .123 plus 1700000000 s.
            ret = new DateTime(1970, 1, 1, 0, 0, 0, (int)(nTimeStamp % 1000L), DateTimeKind.Utc);
            ret = ret.AddSeconds(nTimeStamp / 1000L);
        }
        else
        {
            ret = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            ret = ret.AddSeconds(nTimeStamp);
        }

        return ret;
    }

    public static string GetString(long nTimeStamp, bool bUseMilliseconds)
    {
        // Pads with zeros to 10 digits for seconds or 13 for milliseconds, so 42 becomes
        // "0000000042".
        if (!bUseMilliseconds)
            return nTimeStamp.ToString("D10");

        return nTimeStamp.ToString("D13");		// Fill with leading zeros
    }

    public static DateTime NormalizeDateTime(DateTime dt, bool bUseMilliseconds)
    {
        // A round trip through a timestamp drops sub-millisecond ticks, or sub-second ticks
        // without milliseconds, and returns a UTC DateTime.
        return GetDateTime(GetTimestamp(dt, bUseMilliseconds), bUseMilliseconds);
    }

    ////////////////////////////////////////////////////////////////////////////////
    // Return datetime from file name. The filenames used in this app
    // come in two different sizes. One with milliseconds appended,
    // One without.
    public static long? GetTimestampFromFilename(string sFileName)
    {
        int nDigits = 10;
        // The stem must be longer than 12 characters. Only the 10 digits after the last '_' are
        // read, even for 13-digit names.
        if (Path.GetFileNameWithoutExtension(sFileName).Length <= nDigits + 2)
            return null;

        // With no '_', LastIndexOf returns -1 and the read starts at index 0. Fewer than 10
        // characters from there make the name unparsable.
        int nStart = sFileName.LastIndexOf('_') + 1;
        if (sFileName.Length - nStart < nDigits)
            return null;
        string sTimestamp = sFileName.Substring(nStart, nDigits);	// Length of timestamp
        long nTimestamp = 0L;
        if (!Int64.TryParse(sTimestamp, out nTimestamp))
            return null;
        return nTimestamp;
    }
}
}
