using System;

public static class TimeConversions
{
    /// <summary>
    /// Convert utc time to unix time.
    /// </summary>
    [Obsolete("Use UtcTimeToUnix instead.")]
    public static long UtcTimeToUnixObsolete(DateTime utcDateTime)
    {
        var time = new DateTimeOffset(utcDateTime, TimeSpan.Zero);
        return time.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Convert utc time to unix time.
    /// </summary>
    public static long UtcTimeToUnix(DateTime utcDateTime)
    {
        var time = new DateTimeOffset(utcDateTime, TimeSpan.Zero);
        return time.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Convert unix time to utc time.
    /// </summary>
    [Obsolete("Use UnixToUtcTime instead.")]
    public static DateTime UnixToUtcTimeObsolete(long unixTime)
    {
        var time = DateTimeOffset.FromUnixTimeMilliseconds(unixTime);
        return time.UtcDateTime;
    }

    /// <summary>
    /// Convert unix time to utc time.
    /// </summary>
    public static DateTime UnixToUtcTime(long unixTime)
    {
        var time = DateTimeOffset.FromUnixTimeMilliseconds(unixTime);
        return time.UtcDateTime;
    }
    /// <summary>
    /// Convert hours to UTC timezone.
    /// </summary>
    public static TimeSpan DoubleToTimeSpan(double hours)
        {
            // Maps the input hours h to 8 - h; e.g. 5.5 gives 2.5, which becomes 2 hours 30
            // minutes.
            var timeZoneOffset = -hours + 8;

            // 将小时数转换为 TimeSpan
            var hoursPart = (int)Math.Floor(Math.Abs(timeZoneOffset));
            // Hours and minutes (0..59) are taken from the offset's size; a negative offset gets
            // its sign back on both below.
            var minutesPart = (int)Math.Floor((Math.Abs(timeZoneOffset) - hoursPart) * 60);

            // 检查并调整负数的表达方式
            if (timeZoneOffset < 0)
            {
                hoursPart = -hoursPart;
                // The sign of the minutes is flipped only for inputs above -9, so the result
                // depends on both the offset and the original hours.
                if (hours > -9)
                {
                    minutesPart = -minutesPart;
                }
            }

            return new TimeSpan(hoursPart, minutesPart, 0);
        }

    public static double TimeSpanToDouble(TimeSpan offset)
    {
        // Adds back only the hours and minutes; seconds and days in the TimeSpan are dropped.
        return offset.Hours + offset.Minutes / 60.0;
    }

    public static string FormatTimeSpan(TimeSpan offset)
    {
        // Shows a sign on the hour always; minutes keep a minus sign for negative spans, e.g.
        // -2:-30.
        return $"{offset.Hours:+0;-0}:{offset.Minutes:00}";
    }
}
