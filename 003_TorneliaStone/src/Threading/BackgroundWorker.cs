/*
 * BackgroundWorker runs each action on a thread of its own, since the actions it gets block for
 * long. BackgroundTaskWaiter collects waitable tasks and, on Dispose, waits for each of them,
 * including tasks added while it waits.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Tornelia.Stone.Threading
{
	public class BackgroundWorker : IBackgroundWorker
	{
		public void ExecuteOnBackgroundThread(Action action)
		{
			new Thread(() => action()) { IsBackground = true }.Start();
		}
	}

	public sealed class BackgroundTaskWaiter : IDisposable
	{
		private readonly List<WaitableBackgroundTask> _tasks = new List<WaitableBackgroundTask>();

		public void AddTask(WaitableBackgroundTask task)
		{
			lock (_tasks)
			{
				_tasks.Add(task);
			}
		}

		public void Dispose()
		{
			for (int i = 0; ; i++)
			{
				WaitableBackgroundTask task;
				lock (_tasks)
				{
					if (i >= _tasks.Count)
					{
						return;
					}
					task = _tasks[i];
				}
				task.WaitForComplete();
			}
		}
	}
}
