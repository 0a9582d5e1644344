/*
 * Converts between DateTime values and Unix time, counted from midnight UTC on 1 January 1970.
 * Local inputs are shifted to UTC first.
 */
using System;
using GALLANIX.WebServer.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GALLANIX.WebServer.Services {
public static class DateTimeExtensions
{
    static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public static int ToUnixTime(this DateTime arg)
    {
            // The cast truncates toward zero, so 1.9 seconds after the epoch gives 1.
            return (int)(arg.ToUniversalTime() - epoch).TotalSeconds;
    }

    public static double ToUnixTimeInMilliSecs(this DateTime arg)
    {
            return (arg.ToUniversalTime() - epoch).TotalMilliseconds;
    }

    public static DateTime FromUnixTime(long unixTime)
    {
            // The result keeps DateTimeKind.Utc from the epoch value.
            return epoch.AddSeconds(unixTime);
    }
}
}
