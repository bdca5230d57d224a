/*
 * Limits how many work items run at once on the thread pool. Queue blocks the caller until fewer
 * than the maximum are active, each item must call OneFinished when done, and WaitForComplete
 * blocks until none remain active.
 */
using System.Threading;

namespace mp.wiz
{
	class NThreads
	{
		private int maxthreads;
		private int actthreads;

		private WaitCallback wc;

		public NThreads(int N, WaitCallback pwc)
		{
			maxthreads = N;
			wc=pwc;
		}

		public void Queue(object param)
		{
			Monitor.Enter(this);

			if (maxthreads > actthreads)
			{
				actthreads++;
				ThreadPool.QueueUserWorkItem(wc, param);
			}
			else
			{
				do
				{
					Monitor.Wait(this);
					if (actthreads < maxthreads)
					{
						actthreads++;
						ThreadPool.QueueUserWorkItem(wc, param);
						break;
					}
				} while (true);
			}

			Monitor.Exit(this);
		}

		public void OneFinished()
		{
			Monitor.Enter(this);
			actthreads--;
			Monitor.PulseAll(this);
			Monitor.Exit(this);
		}

		public void WaitForComplete()
		{
			Monitor.Enter(this);
			while (actthreads > 0)
			{
				Monitor.Wait(this);
			}

			Monitor.Exit(this);
		}
	}
}
