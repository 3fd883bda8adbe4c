/*
 * Keeps the device from idling while the program runs. Start sets a timer that calls the native
 * SystemIdleTimerReset from coredll.dll every 10 seconds, starting 10 seconds in, and Stop
 * disposes that timer.
 */
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Valberio
{
	[SuppressMessage("Microsoft.Portability", "CA1901:PInvokeDeclarationsShouldBePortable", MessageId = "0")]
	[SuppressMessage("Microsoft.Portability", "CA1901:PInvokeDeclarationsShouldBePortable", MessageId = "1")]
	public static class SystemIdlePrevention
	{
		private static Timer resetTimer = null;

		[DllImport("coredll.dll")]	// alle 10s aufrufen
		private static extern void SystemIdleTimerReset();

		public static void Start()
		{
			resetTimer = new Timer(new TimerCallback(ResetTimer), null, 10000, 10000);	// alle 10 sekunden
		}

		public static void Stop()
		{
			Common.Utilities.SafeDispose(ref resetTimer);			
		}
			
		/// <summary>
		/// Runs on a thread-pool thread, not on the caller's thread.
		/// </summary>
		private static void ResetTimer(object state)
		{
			SystemIdleTimerReset();
		}
	}
}
