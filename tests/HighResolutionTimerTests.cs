using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using CommonToolLibrary.HighResolutionTimer;
using Xunit;
using Timer = CommonToolLibrary.HighResolutionTimer.HighResolutionTimer;

namespace Tests
{
    public class HighResolutionTimerTests
    {
        private sealed class Tick
        {
            public TickEventArgs Args;
            public long At;
            public bool OnPool;
            public int Thread;
        }

        /// <summary>Runs a callback under a policy until count ticks have come, and stops it.</summary>
        private static List<Tick> Run(TimingPolicy policy, uint interval, int count, int work = 0, object context = null)
        {
            var ticks = new BlockingCollection<Tick>();
            var clock = Stopwatch.StartNew();
            using (var timer = new Timer())
            {
                string token = timer.Add(interval, policy, context, (sender, e) =>
                {
                    Assert.Same(timer, sender);
                    ticks.Add(new Tick { Args = e, At = clock.ElapsedMilliseconds, OnPool = System.Threading.Thread.CurrentThread.IsThreadPoolThread, Thread = System.Threading.Thread.CurrentThread.ManagedThreadId });
                    if (work > 0) System.Threading.Thread.Sleep(work);
                });
                var got = new List<Tick>();
                while (got.Count < count)
                {
                    Assert.True(ticks.TryTake(out Tick t, 5000), policy + ": a tick did not come");
                    got.Add(t);
                }
                Assert.True(timer.Stop(token));
                Assert.False(timer.Stop(token));
                Assert.All(got, t => Assert.Equal(token, t.Args.Token));
                return got;
            }
        }

        private static double[] Gaps(List<Tick> ticks) =>
            ticks.Zip(ticks.Skip(1), (a, b) => (double)(b.At - a.At)).ToArray();

        [Fact]
        public void StrictKeepsTheRateWhenTheCallbackTakesTime()
        {
            // Interval 40 ms, callback 60 ms: the next tick is due before the callback ends, so
            // ticks follow the callback's length, not the interval plus it.
            var context = new object();
            var ticks = Run(TimingPolicy.Strict, 40, 6, work: 60, context: context);
            Assert.All(ticks, t => Assert.Same(context, t.Args.Context));
            Assert.InRange(Gaps(ticks).Average(), 55, 95);
            // Duration grows from the moment the callback was added.
            Assert.True(ticks.Last().Args.Duration > ticks.First().Args.Duration);
        }

        [Fact]
        public void AppendedWaitsTheIntervalAfterEachCallback()
        {
            var ticks = Run(TimingPolicy.Appended, 40, 5, work: 60);
            Assert.All(Gaps(ticks), gap => Assert.True(gap >= 99, "gap of " + gap + " ms"));
            // Elapsed is the time since the previous tick was stamped: the interval at least.
            Assert.All(ticks.Skip(1), t => Assert.True(t.Args.Elapsed.TotalMilliseconds >= 39.5, "elapsed " + t.Args.Elapsed));
        }

        [Fact]
        public void ThreadedCallsBackOncePerTickOnThePool()
        {
            var ticks = Run(TimingPolicy.Threaded, 20, 8);
            // Each tick has its own arguments; a tick delivered twice would show the same ones twice.
            Assert.Equal(ticks.Count, ticks.Select(t => t.Args).Distinct().Count());
            Assert.All(ticks, t => Assert.True(t.OnPool, "a Threaded callback ran on the timer's own thread"));
        }

        [Fact]
        public void UpdateChangesTheIntervalAndTheSingletonServesEveryone()
        {
            Timer timer = Timer.Instance;
            Assert.Same(timer, Timer.Instance);
            var ticks = new BlockingCollection<long>();
            var clock = Stopwatch.StartNew();
            string token = timer.Add(1000, TimingPolicy.Strict, null, (s, e) => ticks.Add(clock.ElapsedMilliseconds));
            try
            {
                Assert.False(ticks.TryTake(out _, 300));
                Assert.True(timer.Update(token, 10));
                Assert.True(ticks.TryTake(out long first, 2000));
                Assert.True(first < 900, "the new interval did not apply");
                Assert.False(timer.Update("no such token", 10));
                // Adding under a known token only changes its interval.
                Assert.True(timer.Add(token, 20, TimingPolicy.Appended, null, (s, e) => { }));
                Assert.True(ticks.TryTake(out _, 2000));
            }
            finally
            {
                timer.Stop(token);
            }
        }
    }
}
