/*
 * Times named steps as a tree: each timer starts on construction, Time creates a running child,
 * and Dispose stops a timer once. Only disposing the root writes a log entry, and that entry
 * covers the whole tree. Counts added with IncrementCount show beside each step, and TotalCount
 * sums them down the tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Assemble.Public.Logging;
using Microsoft.Extensions.Logging;

namespace Assemble.Domain.Utility
{
    /// <summary>
    /// Measures a named step and its nested steps; disposing the outermost timer logs the tree.
    /// </summary>
    public class PerformanceTimer : IDisposable
    {
        private static readonly Microsoft.Extensions.Logging.ILogger Logger = LoggerFactoryWrapper.CreateLogger(typeof(PerformanceTimer).FullName);
        /// <summary>
        /// The stopwatch runs from construction, so a child measures from its Time call until its
        /// own Dispose.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly List<PerformanceTimer> _children = new List<PerformanceTimer>();
        private readonly PerformanceTimer _parent;

        public PerformanceTimer(string name) : this(name, null) { }

        private PerformanceTimer(string name, PerformanceTimer parent)
        {
            Name = name;
            _parent = parent;
        }

        public string Name { get; }
        public long Count { get; private set; }
        public TimeSpan Elapsed => _stopwatch.Elapsed;
        /// <summary>
        /// Recursive sum, so a root with count 2 and children with counts 3 and 5 gives 10.
        /// </summary>
        public long TotalCount => Count + _children.Sum(c => c.TotalCount);

        public PerformanceTimer Time(string name)
        {
            var child = new PerformanceTimer(name, this);
            // The lock lets steps running in parallel add children to the same parent.
            lock (_children) _children.Add(child);
            return child;
        }

        public void IncrementCount(long count)
        {
            Count += count;
        }

        public void Remove(Func<PerformanceTimer, bool> predicate)
        {
            // Drops matching children first, then recurses only into those that remain, so the
            // predicate is never applied below a removed child.
            lock (_children) _children.RemoveAll(c => predicate(c));
            foreach (var child in _children) child.Remove(predicate);
        }

        public void Dispose()
        {
            // The IsRunning check makes a second Dispose do nothing, so the tree is logged once.
            if (!_stopwatch.IsRunning) return;
            _stopwatch.Stop();
            if (_parent == null) Logger?.LogInformation(ToString());
        }

        public override string ToString() => ToString(0);

        private string ToString(int depth)
        {
            // Indents two spaces per level and adds the count only when it is above zero. For
            // example, the output reads "Load: 120 ms (5)" with "  Parse: 40 ms" beneath it.
            var line = $"{new string(' ', depth * 2)}{Name}: {Elapsed.TotalMilliseconds:F0} ms" + (Count > 0 ? $" ({Count})" : "");
            return string.Join(Environment.NewLine, new[] { line }.Concat(_children.Select(c => c.ToString(depth + 1))));
        }
    }
}
