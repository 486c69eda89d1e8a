/*
 * Supplies the server's current time and converts timestamps between the server's local time zone
 * and a time zone named by a system ID. Both conversions pass through UTC. GetUserDateTime maps
 * server-local time into the named zone, and GetServerDateTime maps a time in the named zone back
 * to server-local time. When the ID is empty, or when a conversion throws, the error is logged
 * through TextLog and the input comes back unchanged, so a caller still gets a usable value.
 */
using System;
using System.Linq;

namespace WebPMS.Config
{
    /// <summary>
    /// Class CustomTime.
    /// </summary>
    public class CustomTime
    {
        /// <summary>
        /// Sets this instance.
        /// </summary>
        /// <returns>DateTime.</returns>
        public static DateTime Set()
        {
            // Returns the machine's local clock reading; Get delegates here, and the audit loggers
            // stamp Logtime through Get.
            return DateTime.Now;
        }

        /// <summary>
        /// Gets this instance.
        /// </summary>
        /// <returns>DateTime.</returns>
        public static DateTime Get()
        {
            return Set();
        }

        /// <summary>
        /// Gets the user date time.
        /// </summary>
        /// <param name="timezoneId">The timezone id.</param>
        /// <param name="serverDate">The server date.</param>
        /// <returns>DateTime.</returns>
        public static DateTime GetUserDateTime(string timezoneId, DateTime serverDate)
        {

            // Every failure path returns serverDate rather than throwing, so a bad zone ID
            // degrades to showing server time. A serverDate inside a skipped daylight-saving hour
            // of the server zone makes ConvertTimeToUtc throw, and the final catch handles that
            // the same way.
            try
            {
                // The value is first stamped as Local kind because ConvertTimeToUtc with
                // TimeZoneInfo.Local rejects a Utc-kind value. It is then read as server
                // wall-clock time. Example: on a UTC+1 server, 10:00 becomes 09:00 UTC, and then
                // 14:30 in a UTC+5:30 zone.
                if (!string.IsNullOrEmpty(timezoneId))
                {
                    //set the server date to "local"
                    serverDate = DateTime.SpecifyKind(serverDate, DateTimeKind.Local);

                    // convert the server date to UTC
                    DateTime utcDateTime = TimeZoneInfo.ConvertTimeToUtc(serverDate, TimeZoneInfo.Local);

                    // find the user's timezone
                    TimeZoneInfo localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);


                    if (localTimeZone != null)
                    {
                        // convert the UTC date to the user's time
                        DateTime localDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, localTimeZone);
                        return localDateTime;
                    }
                    else
                    {
                        TextLog.Info("", "UTCConveration", "GetUserDateTime:unable convert /get timezoneinfo from :" + timezoneId);
                        return serverDate;
                    }
                }
                else
                {
                    // A null or empty zone ID means no conversion.
                    return serverDate;
                }

            }
            catch (TimeZoneNotFoundException ex)
            {
                // The log entry carries the ID, the input formatted as yyyy-MM-dd HH:mm:ss, and
                // the exception message and stack trace, and a console line is printed as well.
                TextLog.Exception("", "UTCConveration", string.Format("GetUserDateTime:TimeZoneNotFoundException:{0} || {1} || {2} || {3}", timezoneId, serverDate.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message, ex.StackTrace));
                Console.WriteLine("The registry does not define the Central Standard Time zone.");
                return serverDate;
            }
            catch (InvalidTimeZoneException ex)
            {
                TextLog.Exception("", "UTCConveration", string.Format("GetUserDateTime:InvalidTimeZoneException:{0} || {1} || {2} || {3}", timezoneId, serverDate.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message, ex.StackTrace));
                Console.WriteLine("Registry data on the Central Standard Time zone has been corrupted.");
                return serverDate;
            }
            catch (Exception ex)
            {
                TextLog.Exception("", "UTCConveration", string.Format("GetUserDateTime:Exception:{0} || {1} || {2} || {3}", timezoneId, serverDate.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message, ex.StackTrace));
                
                return serverDate;
            }
        }

        /// <summary>
        /// Gets the server date time.
        /// </summary>
        /// <param name="timezoneId">The timezone id.</param>
        /// <param name="userDateTime">The user date time.</param>
        /// <returns>DateTime.</returns>
        public static DateTime GetServerDateTime(string timezoneId, DateTime userDateTime)
        {

            // This is the reverse of GetUserDateTime. userDateTime is read as wall-clock time in
            // the named zone, converted to UTC, then converted to server-local time. Example:
            // 14:30 in a UTC+5:30 zone is 09:00 UTC, which is 10:00 on a UTC+1 server.
            try
            {
                if (!string.IsNullOrEmpty(timezoneId))
                {
                    // convert the local date to UTC
                    TimeZoneInfo localTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezoneId);
                    if (localTimeZone != null)
                    {
                        // The kind is forced to Unspecified because ConvertTimeToUtc throws when a
                        // Local-kind value is paired with a non-local zone, or a Utc-kind value
                        // with a non-UTC zone. A time in the zone's skipped daylight-saving hour
                        // still throws and ends in the general catch.
                        DateTime utcDateTime = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(userDateTime, DateTimeKind.Unspecified), localTimeZone);

                        DateTime serverDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, TimeZoneInfo.Local);

                        return serverDateTime;
                    }
                    else
                    {
                        TextLog.Info("", "UTCConveration", "GetServerDateTime:unable convert /get timezoneinfo from :" + timezoneId);
                        return userDateTime;
                    }
                }
                else
                {
                    // A null or empty zone ID returns the input unconverted.
                    return userDateTime;
                }

            }
            catch (TimeZoneNotFoundException ex)
            {
                TextLog.Exception("", "UTCConveration", string.Format("GetServerDateTime:TimeZoneNotFoundException:{0} || {1} || {2} || {3}", timezoneId, userDateTime.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message, ex.StackTrace));
                Console.WriteLine("The registry does not define the Central Standard Time zone.");
                return userDateTime;
            }
            catch (InvalidTimeZoneException ex)
            {
                TextLog.Exception("", "UTCConveration", string.Format("GetServerDateTime:InvalidTimeZoneException:{0} || {1} || {2} || {3}",timezoneId, userDateTime.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message, ex.StackTrace));
                Console.WriteLine("Registry data on the Central Standard Time zone has been corrupted.");
                return userDateTime;
            }
            catch (Exception ex)
            {
                TextLog.Exception("", "UTCConveration", string.Format("GetServerDateTime:Exception:{0} || {1} || {2} || {3}", timezoneId, userDateTime.ToString("yyyy-MM-dd HH:mm:ss"), ex.Message, ex.StackTrace));
                return userDateTime;
            }
        }
    }
}
