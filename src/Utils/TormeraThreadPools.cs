using System;
using System.Linq;
using System.Threading;

namespace Utils
{
	// to deal with thread pool starvation
	public class TormeraThreadPools
	{
		// ensure we have at least 2 slack worker threads so we are able to handle synchronously nested thread pool requests 
		private const int MinAvailableWorkerThreads = 2;

		// we always increase the min worker thread count size at a minimum ratio of 1.5
		private const double MinWorkerThreadsIncreaseRatio = 1.5;

		/// <summary>
		/// Clamps the requested minimum to the pool maximum and keeps the current IO minimum
		/// unchanged.
		/// </summary>
		public static bool SetMinWorkerThreads(int workerThreadsCount)
		{
			int minWorkerThreadsCount, minIoThreadsCount;
			ThreadPool.GetMinThreads(out minWorkerThreadsCount, out minIoThreadsCount);

			int maxWorkerThreadsCount, maxIoThreadsCount;
			ThreadPool.GetMaxThreads(out maxWorkerThreadsCount, out maxIoThreadsCount);

			return ThreadPool.SetMinThreads(Math.Min(workerThreadsCount, maxWorkerThreadsCount), minIoThreadsCount);
		}

		// make sure our thread pools always have enough spare worker threads to avoid unnecessary deadlocks 
		public static bool EnsureEnoughWorkerThreads()
		{
			int minWorkerThreadsCount, minIoThreadsCount;
			ThreadPool.GetMinThreads(out minWorkerThreadsCount, out minIoThreadsCount);

			int maxWorkerThreadsCount, maxIoThreadsCount;
			ThreadPool.GetMaxThreads(out maxWorkerThreadsCount, out maxIoThreadsCount);

			int workerThreadsAvailableCount, ioThreadsAvailableCount;
			ThreadPool.GetAvailableThreads(out workerThreadsAvailableCount, out ioThreadsAvailableCount);

			// In-use count is max minus available. Example: min 4, max 100, available 97 gives 3
			// in use; 4 - 3 = 1 is below 2, so the minimum is raised to 6.
			var workerThreadsInUseCount = maxWorkerThreadsCount - workerThreadsAvailableCount;
			// The short-circuit makes this return true without touching the pool when enough slack
			// exists.
			return minWorkerThreadsCount - workerThreadsInUseCount >= MinAvailableWorkerThreads ||
				ThreadPool.SetMinThreads(Math.Min((int)Math.Ceiling(minWorkerThreadsCount * MinWorkerThreadsIncreaseRatio), maxWorkerThreadsCount), minIoThreadsCount);
		}
	}
}
