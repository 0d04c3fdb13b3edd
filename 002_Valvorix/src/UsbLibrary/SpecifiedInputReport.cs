using System;

namespace Valvorix.UsbLibrary
{
    public class SpecifiedInputReport : InputReport
    {
        private byte[] arrData;

        public SpecifiedInputReport(HIDDevice oDev)
            : base(oDev)
        {
        }

        /// <summary>
        /// must call by user after called ReadFile() 
        /// </summary> 
        public override void ProcessData()
        {
            //sample implement
            arrData = Buffer;
        }

        /// <summary>
        /// Null until ProcessData has run; after that it holds whatever Buffer returned during that
        /// call.
        /// </summary>
        public byte[] Data
        {
            get { return arrData; }
        }
    }
}
