using System;

namespace Valvorix.UsbLibrary
{
    // Summary:
    //      Provides event data for progress report and cancellation request.
    public class ReportProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the progress percentage[0 - 100].
        /// </summary>
        public int Percent { get; private set; }

        /// <summary>
        /// progress is stored unchanged, and the private setter keeps it fixed once the event is
        /// raised.
        /// </summary>
        public ReportProgressEventArgs(int progress)
        {
            Percent = progress;
        }
    }
}
