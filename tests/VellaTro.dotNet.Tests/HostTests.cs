/*
 * Calls ClrHost from managed code to create instances by type name or by Type, with loose
 * arguments or an ObjectArray. It checks the exceptions that failures throw and how the last error
 * is kept.
 */
using VellaTro.dotNet.Core;

namespace VellaTro.dotNet.Tests;

/// <summary>
/// ClrHost keeps one process-wide last exception, so these tests run apart from the others.
/// </summary>
[CollectionDefinition(nameof(HostTests), DisableParallelization = true)]
[Collection(nameof(HostTests))]
public class HostTests
{
    [Fact]
    public void ClrHostCreatesInstancesForAManagedCaller()
    {
        ClrHost host = ClrHost.Instance;

        Assert.Equal("abc", host.ClrCreateInstance("System.Text.StringBuilder", "abc").ToString());
        Assert.Equal("aaa", host.ClrCreateInstance("System.String", 'a', 3).ToString());
        Assert.Equal("xyz", host.ClrCreateInstance(typeof(System.Text.StringBuilder), (ObjectArray)new object[] { "xyz" }).ToString());
        Assert.Equal(new DateTime(2024, 5, 6), host.ClrCreateInstance("System.DateTime", (ObjectArray)new object[] { 2024, 5, 6 }).AsDateTime());

        // A missing type throws a plain Exception, and GetLastClrError returns that same instance
        // until ClearLastClrException empties it.
        Exception missing = Assert.Throws<Exception>(() => host.ClrCreateInstance("No.Such.Type", 1));
        Assert.Equal("Type cannot be found: No.Such.Type", missing.Message);
        Assert.Same(missing, host.GetLastClrError());
        host.ClearLastClrException();
        Assert.Null(host.GetLastClrError());
        // An open generic type name and a string that is not a Guid each throw their own exception
        // type instead.
        ArgumentException generic = Assert.Throws<ArgumentException>(() => host.ClrCreateInstance("System.Collections.Generic.List`1"));
        Assert.Equal("The Type is generic and an instance cannot be created using this constructor", generic.Message);
        Assert.Throws<FormatException>(() => host.ClrCreateInstance("System.Guid", "not a guid"));
    }
}
