/*
 * Lets native code create, convert, parse and format DateTime values held behind object handles.
 * Creating methods build a DateTime from components, ticks, an OLE Automation date, a string or a
 * ClrSystemTime structure, and return a new handle. Reading methods resolve a handle through
 * GetDateTime and return a number, a string or a structure. As with the other interop classes, any
 * exception is stored in the calling thread's ClrSession. The export then returns a sentinel:
 * IntPtr.Zero for handles, -1 for numbers and status codes, and 0 for the parse flag.
 */
using VellaTro.dotNet.Core;
using System;
using System.Runtime.InteropServices;

namespace Interop {
#pragma warning disable

    internal static class DateTimeInterop {
        #region Public Methods

        [UnmanagedCallersOnly]
        internal static IntPtr CreateDateTime(int year, int month, int day, int hour, int minute, int second, int millisecond) {
            try {
                // Out-of-range parts throw ArgumentOutOfRangeException, so for example month 13 or
                // 30 February return zero with the error logged.
                return ObjectHandles.CreateHandle(new DateTime(year, month, day, hour, minute, second, millisecond));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static byte TryParseDateTime(IntPtr ncDateTimeAsString, IntPtr ncDateTime) {
            try {
                // ncDateTime points to a native slot that receives the handle. Zeroing it first
                // means the slot holds zero, not stale data, if parsing or handle creation throws.
                Marshal.WriteIntPtr(ncDateTime, IntPtr.Zero);

                bool result = DateTime.TryParse(NativeStrings.GetString(ncDateTimeAsString, "dateTimeAsString"), out DateTime dateTime);
                // A handle is written even when parsing fails. In that case TryParse leaves
                // dateTime at default(DateTime), so for "not a date" the slot gets a handle to
                // DateTime.MinValue and the method returns the FalseFlag byte.
                Marshal.WriteIntPtr(ncDateTime, ObjectHandles.CreateHandle(dateTime));

                return BoolConverter.ToNativeBool(result);
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return 0;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr FormatDateTime(IntPtr ncDateTime, IntPtr ncDateTimeFormat) {
            try {
                string valueFormat = BoolConverter.ReadString(ncDateTimeFormat, false);
                DateTime dateTime = GetDateTime(ncDateTime);

                // The format is read with emptyAsNull false. DateTime.ToString treats both a null
                // and an empty format as the general "G" pattern of the current culture.
                return ClrString.CreateInstance(dateTime.ToString(valueFormat));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static double GetDateTimeOADate(IntPtr ncDateTime) {
            try {
                DateTime dateTime = GetDateTime(ncDateTime);
                return dateTime.ToOADate();
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr DateTimeFromOADate(double oaDate) {
            try {
                return ObjectHandles.CreateHandle(DateTime.FromOADate(oaDate));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static long GetDateTimeTicks(IntPtr ncDateTime) {
            try {
                DateTime dateTime = GetDateTime(ncDateTime);
                // DateTime.Ticks is never negative, so the -1 returned on failure cannot be
                // mistaken for a real tick count.
                return dateTime.Ticks;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr DateTimeFromTicks(long ticks) {
            try {
                // The DateTime constructor throws for ticks below zero or above
                // DateTime.MaxValue.Ticks, and such values come back as zero.
                return ObjectHandles.CreateHandle(new DateTime(ticks));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr WrapDateTime(IntPtr ncDateTime) {
            try {
                return ObjectHandles.CreateHandle(GetDateTime(ncDateTime).ToClrObject());
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr UnwrapDateTime(IntPtr ncDateTime) {
            try {
                // Unlike the methods using GetDateTime, this one resolves the handle through
                // ObjectHandles.Resolve without its own zero check and returns a fresh handle to
                // the result.
                return ObjectHandles.CreateHandle(ObjectHandles.Resolve<DateTime>(ncDateTime));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ParseDateTime(IntPtr ncDateTimeAsString) {
            try {
                return ObjectHandles.CreateHandle(DateTime.Parse(NativeStrings.GetString(ncDateTimeAsString, "dateTimeAsString")));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ParseDateTimeExact(IntPtr ncDateTimeAsString, IntPtr ncDateTimeFormat) {
            try {
                string valueString = NativeStrings.GetString(ncDateTimeAsString, "dateTimeAsString");
                string valueFormat = BoolConverter.ReadString(ncDateTimeFormat, false);

                // A null provider makes ParseExact use the current culture, and the string must
                // match the format exactly. For example, "2024-01-05" with "yyyy-MM-dd" parses,
                // but "2024-1-5" throws and yields zero.
                return ObjectHandles.CreateHandle(DateTime.ParseExact(valueString, valueFormat, null));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        [UnmanagedCallersOnly]
        internal static int WriteDateTimeToSystemTime(IntPtr ncDateTime, IntPtr ncSystemTime) {
            try {
                // The DateTime is converted to ClrSystemTime by an explicit conversion and written
                // into caller memory. With fDeleteOld true, the marshaler first releases whatever
                // the structure already stored there owns, so the destination must hold a valid
                // ClrSystemTime or zeroed memory.
                Marshal.StructureToPtr((ClrSystemTime)GetDateTime(ncDateTime), ncSystemTime, true);
                return 0;
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return -1;
        }

        [UnmanagedCallersOnly]
        internal static IntPtr ReadDateTimeFromSystemTime(IntPtr ncSystemTime) {
            try {
                return ObjectHandles.CreateHandle((DateTime)Marshal.PtrToStructure<ClrSystemTime>(ncSystemTime));
            } catch(Exception ex) {
                ClrSession.GetDefault().LogCallBackError(ex);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Unlike GetAssembly, there is no null check after GetObject, because a DateTime is a
        /// value type and cannot be null.
        /// </summary>
        private static DateTime GetDateTime(IntPtr ncDateTime) {
            if(ncDateTime == IntPtr.Zero) {
                throw new ArgumentNullException("ncDateTime");
            }

            return ObjectHandles.GetObject<DateTime>(ncDateTime);
        }

        #endregion
    }
}
