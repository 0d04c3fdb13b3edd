/*
 * Exception type that carries only a message string.
 */
using System;

namespace Valvorix.HIDProtocol.Transport
{
    public class HIDProtocolException : Exception
    {
        public HIDProtocolException(string msg)
            : base (msg)
        {
            
        }
    }
}
