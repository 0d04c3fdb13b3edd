using System.Runtime.InteropServices;

namespace Valvorix.UsbLibrary
{
    /// <summary>
    /// Managed wrapper for the win API multimedia timer SetEvent.
    /// </summary>
    static class MMTimer
    {
        /// <summary>
        /// See Win API documentation.
        /// The default precision of the minimum timer resolution (5 milliseconds) 
        /// might not be acceptable for your application. 
        /// To increase the precision of the timer resolution up to 1 millisecond, 
        /// call the timeGetDevCaps function to determine the supported minimum timer resolution 
        /// and the timeBeginPeriod function to set the timer resolution to its minimum.
        /// We strongly advise that you set timer resolutions to the largest possible value.
        /// </summary>
        public const int TIME_ONESHOT = 0;
        /// <summary>
        /// See Win API documentation.
        /// The default precision of the minimum timer resolution (5 milliseconds) 
        /// might not be acceptable for your application. 
        /// To increase the precision of the timer resolution up to 1 millisecond, 
        /// call the timeGetDevCaps function to determine the supported minimum timer resolution 
        /// and the timeBeginPeriod function to set the timer resolution to its minimum.
        /// We strongly advise that you set timer resolutions to the largest possible value.
        /// </summary>
        public const int TIME_PERIODIC = 1;

        /// <summary>
        /// See Win API documentation.
        /// </summary>
        public const uint TIME_CALLBACK_FUNCTION = 0x0;        /* callback is function */
        /// <summary>
        /// With this flag the handler argument is an event handle, which matches the SafeHandle
        /// parameter of SetEvent.
        /// </summary>
        public const uint TIME_CALLBACK_EVENT_SET = 0x10;      /* callback is event - use SetEvent */
        /// <summary>
        /// Same as above but the event is pulsed, not left set.
        /// </summary>
        public const uint TIME_CALLBACK_EVENT_PULSE = 0x20;    /* callback is event - use PulseEvent */
        /// <summary>
        /// See Win API documentation.
        /// </summary>
        public const uint TIME_KILL_SYNCHRONOUS = 0x0100;

        /// <summary>
        /// Win API function as described in MSDN.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeSetEvent", SetLastError = true)]
        public static extern uint SetEvent(uint msDelay, uint msResolution, SafeHandle handler, ref uint userCtx, uint eventType);

        /// <summary>
        /// Win API function as described in MSDN.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeKillEvent", SetLastError = true)]
        public static extern void KillEvent(uint uTimerID);

        /// <summary>
        /// Thin wrapper for API with no unsafe constructs.
        /// </summary>
        public delegate void TimerEventHandler(uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2);
    }
}
