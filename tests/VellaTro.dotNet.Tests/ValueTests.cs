/*
 * Tests the exports for dates, decimals, primitives and general object handles. Each test makes
 * values through the exports, sends them back through other exports, and compares the result with
 * a managed value. It then feeds one bad input and checks that the call returns a failure value,
 * zero or a null handle, and leaves the exception type in the last error. The constructor pins the
 * culture so that formatted and parsed text stays the same on any machine.
 */
using System.Globalization;
using Interop;
using VellaTro.dotNet.Core;
using static VellaTro.dotNet.Tests.Native;

namespace VellaTro.dotNet.Tests;

public unsafe class ValueTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the invariant culture is set before every test;
    /// it gives '.' as the decimal separator for "-123.450" and "7.5" and fixed date parsing.
    /// </summary>
    public ValueTests()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void DateTimesAreMadeParsedFormattedAndConverted()
    {
        delegate* unmanaged<int, int, int, int, int, int, int, IntPtr> create = &DateTimeInterop.CreateDateTime;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> format = &DateTimeInterop.FormatDateTime;
        delegate* unmanaged<IntPtr, long> ticks = &DateTimeInterop.GetDateTimeTicks;
        delegate* unmanaged<long, IntPtr> fromTicks = &DateTimeInterop.DateTimeFromTicks;
        delegate* unmanaged<IntPtr, double> toOADate = &DateTimeInterop.GetDateTimeOADate;
        delegate* unmanaged<double, IntPtr> fromOADate = &DateTimeInterop.DateTimeFromOADate;
        delegate* unmanaged<IntPtr, IntPtr> parse = &DateTimeInterop.ParseDateTime;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> parseExact = &DateTimeInterop.ParseDateTimeExact;
        delegate* unmanaged<IntPtr, IntPtr, byte> tryParse = &DateTimeInterop.TryParseDateTime;
        delegate* unmanaged<IntPtr, IntPtr, int> toSystemTime = &DateTimeInterop.WriteDateTimeToSystemTime;
        delegate* unmanaged<IntPtr, IntPtr> fromSystemTime = &DateTimeInterop.ReadDateTimeFromSystemTime;
        // The ticks of 29 Feb 2024 13:45:30.250 are the reference value for every date conversion
        // below.
        long expected = new DateTime(2024, 2, 29, 13, 45, 30, 250).Ticks;

        IntPtr leapDay = create(2024, 2, 29, 13, 45, 30, 250);
        Assert.Equal("2024-02-29 13:45:30.250", Text(format(leapDay, Str("yyyy-MM-dd HH:mm:ss.fff"))));
        Assert.Equal(expected, ticks(leapDay));
        Assert.Equal(expected, ticks(fromTicks(expected)));
        // 2.5 is exactly representable as an OLE Automation date, so the round trip can be
        // compared with plain equality.
        Assert.Equal(2.5, toOADate(fromOADate(2.5)));
        // The parsed text has no milliseconds, and 250 ms is 250 × 10,000 = 2,500,000 ticks, so
        // the result falls short of the reference by that much.
        Assert.Equal(expected - 2_500_000, ticks(parse(Str("2024-02-29T13:45:30"))));
        Assert.Equal(expected - 2_500_000, ticks(parseExact(Str("29.02.2024 13:45:30"), Str("dd.MM.yyyy HH:mm:ss"))));

        IntPtr parsed = IntPtr.Zero;
        // The new handle is written through the pointer into the local, and 1 means success; ".25"
        // seconds is the missing 250 ms, so here the ticks match the reference exactly.
        Assert.Equal(1, tryParse(Str("2024-02-29T13:45:30.25"), (IntPtr)(&parsed)));
        Assert.Equal(expected, ticks(parsed));

        ClrSystemTime systemTime = default;
        // The struct is filled in place and 0 means success.
        Assert.Equal(0, toSystemTime(leapDay, (IntPtr)(&systemTime)));
        // 29 Feb 2024 fell on a Thursday.
        Assert.Equal((2024, 2, (ushort)DayOfWeek.Thursday, 29, 250), (systemTime.Year, systemTime.Month, systemTime.DayOfWeek, systemTime.Day, systemTime.Milliseconds));
        Assert.Equal(expected, ticks(fromSystemTime((IntPtr)(&systemTime))));

        // 2023 is not a leap year, so 29 February is out of range and the create call returns
        // zero.
        Assert.Equal(IntPtr.Zero, create(2023, 2, 29, 0, 0, 0, 0));
        Assert.StartsWith("System.ArgumentOutOfRangeException:", LastError());
    }

    [Fact]
    public void DecimalsAreMadeParsedFormattedAndConverted()
    {
        delegate* unmanaged<int, int, int, byte, byte, IntPtr> fromParts = &DecimalExports.CreateDecimalFromParts;
        delegate* unmanaged<double, IntPtr> fromDouble = &DecimalExports.CreateDecimalFromDouble;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> format = &DecimalExports.DecimalToString;
        delegate* unmanaged<IntPtr, double> toDouble = &DecimalExports.DecimalToDouble;
        delegate* unmanaged<IntPtr, IntPtr> parse = &DecimalExports.ParseDecimal;
        delegate* unmanaged<IntPtr, IntPtr> wrap = &DecimalExports.DecimalToClrObject;

        // The parts are the low, middle and high 32 bits of the integer, then the sign and the
        // scale: 12345 with sign 1 and scale 2 gives -123.45.
        IntPtr amount = fromParts(12345, 0, 0, 1, 2);
        Assert.Equal("-123.450", Text(format(amount, Str("F3"))));
        Assert.Equal(-123.45, toDouble(amount));
        Assert.Equal(0.25, toDouble(fromDouble(0.25)));
        // A zero format handle falls back to the default format, which keeps the parsed "7.5"
        // unchanged.
        Assert.Equal("7.5", Text(format(parse(Str("7.5")), IntPtr.Zero)));
        Assert.Equal(-123.45, toDouble(wrap(amount)));

        // NaN has no decimal value, so the conversion fails with an overflow.
        Assert.Equal(IntPtr.Zero, fromDouble(double.NaN));
        Assert.StartsWith("System.OverflowException:", LastError());
    }

    [Fact]
    public void PrimitivesBecomeHandlesAndComeBack()
    {
        delegate* unmanaged<byte, IntPtr> fromBool = &NativeExports.BoolToHandle;
        delegate* unmanaged<IntPtr, byte> toBool = &NativeExports.HandleToBool;
        delegate* unmanaged<long, IntPtr> fromInt64 = &NativeExports.Int64ToHandle;
        delegate* unmanaged<IntPtr, long> asInt64 = &NativeExports.AsInt642;
        delegate* unmanaged<double, IntPtr> fromDouble = &NativeExports.DoubleToHandle;
        delegate* unmanaged<IntPtr, float> asSingle = &NativeExports.AsSingle2;
        delegate* unmanaged<ushort, IntPtr> fromUInt16 = &NativeExports.UInt16ToHandle;
        delegate* unmanaged<IntPtr, byte> asByte = &NativeExports.AsByte2;
        delegate* unmanaged<IntPtr, TypeCode> typeCode = &NativeExports.GetTypeCode;
        delegate* unmanaged<IntPtr, IntPtr> asDateTime = &NativeExports.AsDateTime2;
        delegate* unmanaged<IntPtr, long> ticks = &DateTimeInterop.GetDateTimeTicks;

        Assert.Equal(1, toBool(fromBool(1)));
        Assert.Equal(0, toBool(fromBool(0)));
        Assert.Equal(long.MinValue, asInt64(fromInt64(long.MinValue)));
        // A handle made from a double can be read back as a float; 2.5 fits exactly, so no
        // rounding shows.
        Assert.Equal(2.5f, asSingle(fromDouble(2.5)));
        Assert.Equal(200, asByte(fromUInt16(200)));
        // The handle keeps the UInt16 type it was made from even after being read as a byte.
        Assert.Equal(TypeCode.UInt16, typeCode(fromUInt16(200)));
        Assert.Equal("-7", AsText(Int(-7)));
        // A string handle can be read as a date, and "2024-01-02" gives midnight of that day.
        Assert.Equal(new DateTime(2024, 1, 2).Ticks, ticks(asDateTime(Str("2024-01-02"))));

        // 300 exceeds the byte maximum of 255, so the read fails and returns 0, the same value a
        // zero byte would give, and only the last error tells them apart.
        Assert.Equal(0, asByte(fromUInt16(300)));
        Assert.StartsWith("System.OverflowException:", LastError());
    }

    [Fact]
    public void ObjectHandlesAreCopiedComparedCastAndReleased()
    {
        delegate* unmanaged<IntPtr, IntPtr, byte> equals = &NativeExports.HandleEquals;
        delegate* unmanaged<IntPtr, IntPtr> copy = &NativeExports.CopyObjectHandle;
        delegate* unmanaged<IntPtr, IntPtr> resolve = &NativeExports.ResolveHandle;
        delegate* unmanaged<IntPtr, void> release = &NativeExports.ReleaseHandle;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> cast = &NativeExports.CastObject;
        delegate* unmanaged<IntPtr, int, IntPtr> enumValue = &NativeExports.GetEnumValue;
        delegate* unmanaged<IntPtr, byte> isEnum = &NativeExports.IsEnumType;
        delegate* unmanaged<IntPtr, byte> isGeneric = &NativeExports.IsGenericType;
        delegate* unmanaged<IntPtr, byte> isArray = &NativeExports.IsArrayType;
        delegate* unmanaged<IntPtr, byte> isStatic = &NativeExports.IsStaticType;
        delegate* unmanaged<IntPtr, IntPtr, IntPtr> getProperty = &NativeExports.GetPropertyByName;

        IntPtr five = Int(5);
        // Two separate handles holding 5 compare equal, so the comparison is by value, not by
        // handle identity.
        Assert.Equal(1, equals(five, Int(5)));
        Assert.Equal(0, equals(five, Int(6)));
        Assert.Equal(1, equals(copy(five), resolve(five)));

        // DayOfWeek numbers start at Sunday = 0, so 3 gives Wednesday.
        IntPtr wednesday = enumValue(Type("System.DayOfWeek"), 3);
        Assert.Equal("Wednesday", AsText(wednesday));
        Assert.Equal(1, isEnum(wednesday));
        // The closed generic type is named in reflection syntax, with the argument in brackets.
        IntPtr list = New("System.Collections.Generic.List`1[System.Int32]");
        Assert.Equal((1, 0, 0), (isGeneric(list), isArray(list), isStatic(list)));
        // A static-type object for Math is created through ClrHost and wrapped, rather than
        // through an export.
        Assert.Equal(1, isStatic(ClrObject.CreateInstance(ClrHost.Instance.CreateStaticObject(typeof(Math)))));

        // List<T> implements SyncRoot only explicitly for ICollection, so the property is found
        // through the cast handle and not on the list itself; it returns the list, which the next
        // line checks.
        IntPtr collection = cast(list, Type("System.Collections.ICollection"));
        Assert.Equal(1, equals(getProperty(collection, Str("SyncRoot")), list));
        Assert.Equal(IntPtr.Zero, getProperty(list, Str("SyncRoot")));
        Assert.Equal("System.MissingMemberException: Property cannot be found: SyncRoot", LastError());
        Assert.Equal(IntPtr.Zero, cast(list, Type("System.String")));
        Assert.EndsWith("is not of type or inherited from type 'System.String'", LastError());

        // After release the handle no longer resolves to an object, so the read returns -1 and the
        // last error reports the failed cast.
        release(five);
        Assert.Equal(-1, AsInt(five));
        Assert.StartsWith("System.ArgumentException: Unable to cast object to type 'VellaTro.dotNet.Core.ClrObject'", LastError());
    }
}
