/*
 * Exception thrown when a frame cannot be built, such as an oversized payload.
 */
using System;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketException : Exception
    {
        public DataPacketException(string msg) : base(msg)
        {
        }
    }
}
