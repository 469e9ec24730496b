/*
 * Event data holding a Threshold value and when it was reached.
 */
using System;

namespace Connect.Bll
{
	public class ProgramMonitorEventArgs : EventArgs
	{

		public ProgramMonitorEventArgs()
		{
		}

		public int Threshold { get; set; }
		public DateTime TimeReached { get; set; }
	}
}
