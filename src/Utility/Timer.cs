/*
 * Busy-waits for a given time by yielding the thread until a Stopwatch reaches the target tick
 * count, spending CPU time for finer timing than one Sleep call.
 */
using System.Diagnostics;
using System.Threading;

namespace Agilent.ModularInstruments.Core.Utility
{
	/// <summary>
	/// Provides some Timer utilities
	/// </summary>
	public class Timer
	{
		/// <summary>
		/// Calls Sleep(0) until elapsed time has passed
		/// </summary>
		/// <param name="delaySeconds">delay in seconds</param>
		public static void SpinDelay(double delaySeconds)
		{
			if (delaySeconds > 0)
			{
				// Seconds become ticks: at 10,000,000 ticks per second, 0.002 s is 20,000 ticks.
				double waitAmount = Stopwatch.Frequency * delaySeconds;
				var timer = new Stopwatch();
				timer.Start();
				while (timer.ElapsedTicks < waitAmount)
				{
					Thread.Sleep(0);
				}
				timer.Stop();
			}
                
		}
	}
}
