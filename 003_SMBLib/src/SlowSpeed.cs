using System;

namespace SMBLib
{
    /// <summary>
    /// While IsLairt is set on the server or the client, file data moves at this one slow fixed
    /// rate (what the SLOW_SPEED and BUY_TO_UNLOCK_SPEED texts tell the user).
    /// </summary>
    internal static class SlowSpeed
    {
        public const int BYTES_PER_SECOND = 256 * 1024;

        /// <summary>
        /// How long moving pBytes takes at the slow rate.
        /// </summary>
        public static TimeSpan DelayFor(long pBytes)
        {
            return TimeSpan.FromSeconds((double)pBytes / BYTES_PER_SECOND);
        }
    }
}
