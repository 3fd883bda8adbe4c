/*
 * Keeps the device from going idle by calling the system's SystemIdleTimerReset on a threading
 * timer, from Start until Stop.
 */
using System.Threading;

using Fenredor.Player;
using System.Runtime.InteropServices;
using Valberio.Common;

namespace Valberio
{
    public static class SystemIdlePrevention
    {
        [DllImport("coredll.dll", EntryPoint = "SystemIdleTimerReset")]
        private static extern void SystemIdleTimerReset();

        private static Timer resetTimer;

        static SystemIdlePrevention()
        {
            resetTimer = null;
        }

        public static void Start()
        {
            // The first reset comes 10 seconds after Start, and then one every 10 seconds on a
            // thread-pool thread.
            resetTimer = new Timer(ResetTimer, null, 10000, 10000);
        }

        public static void Stop()
        {
            Utilities.SafeDispose(ref resetTimer);
        }

        private static void ResetTimer(object state)
        {
            SystemIdleTimerReset();
        }
    }
}
