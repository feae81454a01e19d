/*
 * Converts between a native SYSTEMTIME record and DateTime by copying each field in turn.
 */
using System;
using System.Runtime.InteropServices;

namespace VellaTro.dotNet.Core
{
    /// <summary>
    /// The native SYSTEMTIME layout: eight 16-bit fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ClrSystemTime
    {
        /// <summary>
        /// The sequential layout places the fields in declaration order, so reordering them breaks
        /// the match with the native record.
        /// </summary>
        public ushort Year;
        public ushort Month;
        /// <summary>
        /// Counts from Sunday as 0, the same numbering that DateTime.DayOfWeek uses.
        /// </summary>
        public ushort DayOfWeek;
        public ushort Day;
        public ushort Hour;
        public ushort Minute;
        public ushort Second;
        public ushort Milliseconds;

        /// <summary>
        /// DayOfWeek is not read; the date decides it.
        /// </summary>
        public static explicit operator DateTime(ClrSystemTime time)
        {
            // An invalid value, such as Month 0 or Day 31 in April, throws
            // ArgumentOutOfRangeException from the DateTime constructor.
            return new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, time.Second, time.Milliseconds);
        }

        /// <summary>
        /// The DateTime's Kind and any ticks below one millisecond are dropped.
        /// </summary>
        public static explicit operator ClrSystemTime(DateTime dateTime)
        {
            return new ClrSystemTime
            {
                Year = (ushort)dateTime.Year,
                Month = (ushort)dateTime.Month,
                DayOfWeek = (ushort)dateTime.DayOfWeek,
                Day = (ushort)dateTime.Day,
                Hour = (ushort)dateTime.Hour,
                Minute = (ushort)dateTime.Minute,
                Second = (ushort)dateTime.Second,
                Milliseconds = (ushort)dateTime.Millisecond
            };
        }
    }
}
