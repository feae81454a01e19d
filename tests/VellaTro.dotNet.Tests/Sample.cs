/*
 * Gives the member tests a static field, instance fields, a property, two indexers, an overloaded
 * method, a static generic method and a throwing method to reach by name. It also declares the
 * IntOperation delegate that the delegate tests convert to.
 */
namespace VellaTro.dotNet.Tests;

/// <summary>
/// A .NET object for the member tests to reach through the exports.
/// </summary>
public class Sample
{
    public static int Count = 3;
    public int Number = 7;
    public string Name = "sample";
    private readonly int[] _slots = new int[4];
    private readonly Dictionary<string, int> _named = new Dictionary<string, int>();

    public double Ratio { get; set; } = 0.5;

    public int this[int index]
    {
        get => _slots[index];
        set => _slots[index] = value;
    }

    public int this[string key]
    {
        get => _named[key];
        set => _named[key] = value;
    }

    public string Describe(int value) => "int " + value;

    public string Describe(object value) => "object " + value;

    public static T Echo<T>(T value) => value;

    public void Fail(string message) => throw new InvalidOperationException(message);
}

public delegate int IntOperation(int value);
