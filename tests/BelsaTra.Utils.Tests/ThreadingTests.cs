/*
 * Tests for two threading helpers. SingleTaskScheduler must cancel the task still running under a
 * key before starting the next task with that key. TormeraThreadPools sets the pool's minimum
 * worker count, clamping it to the maximum, and EnsureEnoughWorkerThreads raises that minimum when
 * few workers are spare. The thread-pool test changes process-wide settings and restores them in a
 * finally block.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Utils;
using Xunit;

namespace BelsaTra.Utils.Tests
{
    public class ThreadingTests
    {
        [Fact]
        public void SecondRunCancelsTheRunningTaskFirst()
        {
            var scheduler = new SingleTaskScheduler();
            Task first = null;
            var firstCancelledBeforeSecond = false;
            var secondStarted = new ManualResetEventSlim();

            // The first task never finishes on its own; only cancellation through its token ends
            // it.
            scheduler.Run("job", ct => first = Task.Delay(Timeout.Infinite, ct));
            scheduler.Run("job", ct =>
            {
                // Inside the second job, this records whether the first task was already cancelled
                // and whether the second job got a fresh, uncancelled token.
                firstCancelledBeforeSecond = first.IsCanceled && !ct.IsCancellationRequested;
                secondStarted.Set();
                return Task.Delay(Timeout.Infinite, ct);
            });

            // The wait is bounded at 5000 ms, so the test fails instead of hanging if the second
            // job never starts.
            Assert.True(secondStarted.Wait(5000));
            Assert.True(firstCancelledBeforeSecond);
        }

        private static int MinWorkers()
        {
            ThreadPool.GetMinThreads(out var workers, out _);
            return workers;
        }

        [Fact]
        public void ThreadPoolMinimumIsSetAndRaisedWhenFewWorkersAreSpare()
        {
            ThreadPool.GetMinThreads(out var oldWorkers, out var oldIo);
            ThreadPool.GetMaxThreads(out var maxWorkers, out _);
            var release = new ManualResetEventSlim();
            var busy = new CountdownEvent(2);
            try
            {
                Assert.True(TormeraThreadPools.SetMinWorkerThreads(oldWorkers + 1));
                Assert.Equal(oldWorkers + 1, MinWorkers());
                // A request of int.MaxValue is clamped to the pool's maximum worker count.
                TormeraThreadPools.SetMinWorkerThreads(int.MaxValue);
                Assert.Equal(maxWorkers, MinWorkers());

                // Each work item signals and then blocks until release is set. After busy
                // completes, at least two workers are held, and inUse is the maximum minus the
                // available count.
                for (var i = 0; i < 2; i++)
                    ThreadPool.QueueUserWorkItem(_ => { busy.Signal(); release.Wait(); });
                Assert.True(busy.Wait(5000));
                ThreadPool.GetAvailableThreads(out var available, out _);
                var inUse = maxWorkers - available;

                // With the minimum two above inUse, enough workers are spare and the minimum stays
                // unchanged.
                TormeraThreadPools.SetMinWorkerThreads(inUse + 2);
                Assert.True(TormeraThreadPools.EnsureEnoughWorkerThreads());
                Assert.Equal(inUse + 2, MinWorkers());

                // With only one spare, the minimum is raised to (inUse + 1) * 1.5, rounded up. For
                // example, inUse 2 gives 3 * 1.5 = 4.5, which becomes 5.
                TormeraThreadPools.SetMinWorkerThreads(inUse + 1);
                Assert.True(TormeraThreadPools.EnsureEnoughWorkerThreads());
                Assert.Equal((int)Math.Ceiling((inUse + 1) * 1.5), MinWorkers());

                // With a minimum of 1, the test expects the helper to set it to 2.
                TormeraThreadPools.SetMinWorkerThreads(1);
                Assert.True(TormeraThreadPools.EnsureEnoughWorkerThreads());
                Assert.Equal(2, MinWorkers());
            }
            finally
            {
                // The blocked workers are released and the original minimums restored, so the
                // changed pool settings do not carry into other tests.
                release.Set();
                ThreadPool.SetMinThreads(oldWorkers, oldIo);
            }
        }
    }
}
