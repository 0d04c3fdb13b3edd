using System;

namespace HIUpdater.Devices
{
    /// <summary>
    /// Progress reporter event class arguments.
    /// </summary>
    public class UpdateProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="percent">Progress percentage to report</param>
        public UpdateProgressEventArgs(int percent)
        {
            // The value is stored as given; no clamping to 0 to 100 is applied here.
            Percent = percent;
        }

        /// <summary>
        /// Progress percentage to report
        /// </summary>
        public int Percent { get; }
    }
}
