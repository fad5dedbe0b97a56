/*
 * Converts date-times between device-local time and a server time zone named in the app settings.
 * The extension methods first check that setting. When it is null or empty, the server conversions
 * return the input unchanged and the local conversions use the device's local time. Otherwise the
 * helpers look up the zone and shift the value by the hour part of its offset.
 */
using CyroRex.Components;
using CyroRex.Interfaces;
using System;
using Xamarin.Forms;

namespace CyroRex.Extensions
{
    public static class DateTimeExtension
    {
        public static DateTime? ToServerDateTime(this DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return null;
            }

            if (string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.ServerTimeZoneId))
            {
                return dateTime;
            }

            return GetServerDateTime(dateTime.Value);
        }

        public static DateTime ToServerDateTime(this DateTime incomingDateTime)
        {
            if (string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.ServerTimeZoneId))
            {
                return incomingDateTime;
            }

            return GetServerDateTime(incomingDateTime);
        }

        public static DateTime? ToLocalDateTime(this DateTimeOffset? incomingDateTime)
        {
            if (!incomingDateTime.HasValue)
            {
                return null;
            }

            if (string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.ServerTimeZoneId))
            {
                return incomingDateTime.Value.ToLocalTime().DateTime;
            }
            else
            {
                return GetLocalDateTime(incomingDateTime.Value.DateTime);
            }
        }

        public static DateTime ToLocalDateTime(this DateTimeOffset incomingDateTime)
        {
            if (string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.ServerTimeZoneId))
            {
                return incomingDateTime.ToLocalTime().DateTime;
            }
            else
            {
                return GetLocalDateTime(incomingDateTime.DateTime);
            }
        }

        private static DateTime GetLocalDateTime(DateTime dateTime)
        {
            // With a server offset of -5 hours, 10:00 becomes 15:00, which ToLocalTime then treats
            // as UTC (its kind is unspecified) and moves into device time.
            dateTime = dateTime.AddHours(-GetOffset(dateTime).Hours).ToLocalTime();
            return dateTime;
        }

        private static DateTime GetServerDateTime(DateTime dateTime)
        {
            // DateTime.MinValue is returned as is, because adding a negative offset to it would
            // throw.
            if (dateTime != DateTime.MinValue)
            {
                // Adds the hour part of the zone's offset at that instant, so an offset of -5
                // hours turns 15:00 into 10:00.
                dateTime = dateTime.AddHours(GetOffset(dateTime).Hours);
            }
            return dateTime;
        }

        private static TimeSpan GetOffset(DateTime dateTime)
        {
            // FindSystemTimeZoneById throws when the configured id is unknown. The offset reflects
            // daylight saving at the given date.
            return TimeZoneInfo.FindSystemTimeZoneById(ConfigManager.GeneralAppSettings.ServerTimeZoneId).GetUtcOffset(dateTime);
        }

        public static DateTime FromLocalToServer(DateTime dateTime)
        {
            var timeZoneInfoDstinationTimeZone = TimeZoneInfo.FindSystemTimeZoneById(ConfigManager.GeneralAppSettings.ServerTimeZoneId);
            // ConvertTime reads the input's kind, treating an unspecified or local value as device
            // time and a UTC value as UTC.
            var convertedDateTime = TimeZoneInfo.ConvertTime(dateTime, timeZoneInfoDstinationTimeZone);

            return convertedDateTime;
        }

        public static DateTime FromServerToLocal(DateTime dateTime)
        {
            // Only an unspecified-kind value with a configured zone is read as server time. Any
            // other value is converted straight to device time below.
            if (dateTime.Kind == DateTimeKind.Unspecified && !string.IsNullOrEmpty(ConfigManager.GeneralAppSettings.ServerTimeZoneId))
            {
                var serverTimeZone = TimeZoneInfo.FindSystemTimeZoneById(ConfigManager.GeneralAppSettings.ServerTimeZoneId);
                return TimeZoneInfo.ConvertTime(dateTime, serverTimeZone, TimeZoneInfo.Local);
            }

            return TimeZoneInfo.ConvertTime(dateTime, TimeZoneInfo.Local);
        }

        private static INLogLogger nlogLogger = DependencyService.Get<INLogManager>().GetLog("C:\\Users\\devuser.DEVMACHINE-01\\source\\repos\\work\\EpochField_Mobile\\EFCloud\\EFCloud.Shared\\Extensions\\DateTimeExtension.cs");
    }
}
