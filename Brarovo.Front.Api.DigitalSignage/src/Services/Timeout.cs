/*
 * A timer that calls one action after the delay in milliseconds, once unless autoReset is set;
 * callers must start it.
 */
using System;
using System.Timers;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
	class Timeout : Timer
	{
		public Timeout(Action action, double delay, bool autoReset = false)
		{
			AutoReset = autoReset;
			Interval = delay;
			Elapsed += (object sender, ElapsedEventArgs args) => { action(); };
		}
	}
}
