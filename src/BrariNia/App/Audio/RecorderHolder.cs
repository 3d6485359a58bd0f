/*
 * Holds one process-wide current AudioLease behind a lock, so callers on any thread can set, read
 * or clear it atomically.
 */
namespace App.Audio
{
    internal static class RecorderHolder
    {
        private static readonly object SyncRoot = new object();
        private static AudioLease? current;

        /// <summary>
        /// Returns null until SetCurrent is called, and again after ClearCurrent.
        /// </summary>
        internal static AudioLease? Current
        {
            get
            {
                lock (SyncRoot)
                    return current;
            }
        }

        internal static void SetCurrent(AudioLease provider)
        {
            lock (SyncRoot)
                current = provider;
        }

        internal static void ClearCurrent()
        {
            lock (SyncRoot)
                current = null;
        }
    }
}
