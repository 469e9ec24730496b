using System;
using System.Collections.Generic;
using System.Threading;

namespace Connect.Bll
{
	public static class EasyTimer
	{
		// Holds each timer until it has fired, so that it isn't collected before
		private static readonly HashSet<Timer> pendingTimers = new HashSet<Timer>();

		public static void SetTimeout(Action method, int delayInMilliseconds)
		{
			Timer timer = null;
			timer = new Timer(state =>
			{
				lock (pendingTimers)
					pendingTimers.Remove(timer);
				timer.Dispose();
				method();
			});
			lock (pendingTimers)
				pendingTimers.Add(timer);
			timer.Change(delayInMilliseconds, Timeout.Infinite);
		}
	}
}
