/*
 * Reassembles ASCII-hex frames fed one byte at a time. A marker byte starts a frame, the next four
 * characters give its total length, and characters are gathered until that length is reached.
 * DataPacketHex.ParsePacket then checks the text, and Parse returns the packet, or null when the
 * check fails or the frame is still incomplete. Bytes that arrive outside a frame are ignored.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketParserHex : IDataPacketParser
    {
        protected enum ReadState
        {
            WAIT_DATA = 0,
            WAIT_LENGTH = 1,
            LENGTH_SET = 2
        }

        protected ReadState readState;
        protected int recvIndex;
        protected int frmLen;
        protected string recvHexStr = string.Empty;

        public DataPacketParserHex()
        {
            Reset();
        }

        public virtual void Reset()
        {
            readState = ReadState.WAIT_DATA;
            recvHexStr = string.Empty;
            frmLen = 0;
        }

        public virtual IDataPacket Parse(byte data)
        {
            DataPacketHex dp = null;

            // Any data packet begin marker restarts the parsing
            if (data == '$' || data == '!')
                Reset();

            // Hex digits never include '$' or '!', so these bytes can only begin a frame; the
            // reset above has already discarded any partial frame.
            switch (readState)
            {
                case ReadState.WAIT_DATA:
                    if (data == '$' || data == '!')
                    {
                        recvHexStr += ((char)data).ToString();
                        readState = ReadState.WAIT_LENGTH;
                    }
                    break;

                case ReadState.WAIT_LENGTH:
                    recvHexStr += ((char)data).ToString();
                    // Five characters means the marker plus the four length digits.
                    if (recvHexStr.Length == 5)
                    {
                        try
                        {
                            frmLen = System.Convert.ToUInt16(recvHexStr.Substring(1), 16);
                            readState = ReadState.LENGTH_SET;
                        }
                        catch
                        {
                            // Non-hex length digits drop the partial frame and wait for the next
                            // marker.
                            Reset();
                        }
                    }
                    break;


                case ReadState.LENGTH_SET:
                    // Just to be sure: keep consumation of unblocking data
                    if (recvHexStr.Length >= frmLen)
                    {
                        // A declared length of five or less can never be filled, so the state
                        // returns to waiting and the current byte is dropped.
                        readState = ReadState.WAIT_DATA;
                        break;
                    }

                    recvHexStr += ((char)data).ToString();
                    // For "$000C0001B8\r", frmLen is 12, so the packet is returned on the twelfth
                    // byte, the carriage return.
                    if (recvHexStr.Length == frmLen)
                    {
                        dp = new DataPacketHex();
                        // A frame that fails the check is discarded and null is returned.
                        if (!dp.ParsePacket(recvHexStr))
                            dp = null;
                        readState = ReadState.WAIT_DATA;
                    }
                    break;
            }
            return dp;
        }
    }
}
