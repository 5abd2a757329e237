/*
 * Runs named async actions one at a time: each Run call cancels the running action's token, waits
 * for it to end, then starts the new action with a fresh token source.
 */
using log4net;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Utils {
    public class SingleTaskScheduler {
	    static ILog logger = LogManager.GetLogger(typeof(SingleTaskScheduler).Name);

		static int nextId = 0;
		int currentTaskId;
		CancellationTokenSource cts;

		Task currentTask;

		public async void Run(string name, Func<CancellationToken, Task> action) {
			while (currentTask != null && !currentTask.IsCompleted) {
				cts.Cancel();
				try {
					await currentTask;
				} catch (OperationCanceledException) {
					logger.Warn(name + "_" + currentTaskId + " was cancelled");
				}
			}

			cts = new CancellationTokenSource();
			// The counter is static, so ids are unique across all scheduler instances and start at
			// 1.
			currentTaskId = Interlocked.Increment(ref nextId);
			logger.Warn(name + "_" + currentTaskId + " was started");

			currentTask = action(cts.Token);
		}
	}
}
