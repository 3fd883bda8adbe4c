/* Stand-in for the device OS library coredll.dll: Mono maps DllImport("coredll.dll") to this
   libcoredll.so beside Valberio.exe. There is no idle timer on this machine to reset. */
void SystemIdleTimerReset(void)
{
}
