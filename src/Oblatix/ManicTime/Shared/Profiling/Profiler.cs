using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Records how often each named task ran and how long it took in total.</summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Tasks = new();

    public static IDisposable Task(string name) => new Scope(name);

    /// <summary>The details are not recorded; tasks are counted by name.</summary>
    public static IDisposable Task(string name, object details) => new Scope(name);

    /// <summary>A task started outside any other, such as a shutdown step.</summary>
    public static IDisposable NewTask(string name) => new Scope(name);

    private sealed class Scope(string name) : IDisposable
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Dispose() =>
            Tasks.AddOrUpdate(name, (1, _stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + _stopwatch.Elapsed));
    }
}

public static class ProfilerController
{
    /// <summary>Writes what was recorded, longest total first, to the application log and clears it.</summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        ApplicationLog.WriteInfo("Profiler: application ran {0}", getAppTime());
        foreach (var task in Profiler.Tasks.OrderByDescending(t => t.Value.Total))
            ApplicationLog.WriteInfo("Profiler: {0} x{1} {2}", task.Key, task.Value.Count, task.Value.Total);
        Profiler.Tasks.Clear();
    }
}
