using System.Reflection;

namespace Oblatix.ManicTime.Os;

public static class MainAssembly
{
    /// <summary>The server's own assembly, also when a test process hosts it.</summary>
    public static Assembly Current { get; } = typeof(MainAssembly).Assembly;
}
