/*
 * Holds the automatic tab-saving switch as a thread-safe int flag that starts enabled. Every
 * Update raises Changed on the caller's thread, even when the value has not changed.
 */
using System;
using System.Threading;

namespace SytaFen.SsmsExtension.SessionRecovery
{
    internal static class SessionRecoveryOptionsStore
    {
        private static int enabled = 1;
        internal static event Action<bool> Changed;
        internal static bool AutomaticallySaveOpenSqlTabs =>
            Volatile.Read(ref enabled) != 0;
        internal static void Update(bool value)
        {
            Interlocked.Exchange(ref enabled, value ? 1 : 0);
            Changed?.Invoke(value);
        }
    }
}
