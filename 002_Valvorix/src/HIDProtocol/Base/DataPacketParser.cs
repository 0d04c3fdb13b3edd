/*
 * Reassembles frames from a byte stream one byte at a time. A small state machine first looks for
 * a marker byte, then reads the length byte, and then collects bytes until the frame is complete.
 * The buffer, the index and the state carry over between calls, so one instance must be fed the
 * bytes of only one stream, in order. Every call returns null except the one that completes a
 * frame that passes DataPacket.ParsePacket.
 */
using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.HIDProtocol.Base
{
    public class DataPacketParser : IDataPacketParser
    {
        protected byte[] recvBuffer = new byte[DataPacket.MAX_PACKET_SIZE];
        protected int recvIndex;
        protected ReadState readState;

        /// <summary>
        ///     Constructor
        /// </summary>
        public DataPacketParser()
        {
            Reset();
        }

        public virtual void Reset()
        {
            readState = ReadState.WAIT_DATA;
            recvIndex = 0;
        }

        public virtual IDataPacket Parse(byte data)
        {
            DataPacket packet = null;
            switch (readState)
            {
                case ReadState.WAIT_DATA:
                    if (data == 36 || data == 33)
                    {
                        recvBuffer[0] = data;
                        readState = ReadState.WAIT_LENGTH;
                    }
                    break;

                case ReadState.WAIT_LENGTH:
                    recvBuffer[1] = data;
                    recvIndex = 2;
                    // Lengths outside 5 to 64 cannot be valid frames, so the parser goes back to
                    // looking for a marker.
                    if (data >= DataPacket.MIN_PACKET_SIZE && data <= DataPacket.MAX_PACKET_SIZE)
                        readState = ReadState.LENGTH_SET;
                    else readState = ReadState.WAIT_DATA;
                    break;

                case ReadState.LENGTH_SET:
                    // This keeps writes inside the 64-byte buffer.
                    if (recvIndex >= recvBuffer.Length)
                    {
                        readState = ReadState.WAIT_DATA;
                    }
                    else
                    {
                        recvBuffer[recvIndex++] = data;
                        // Example: with a length byte of 6, bytes land at indexes 2 to 5, and the
                        // frame completes once recvIndex reaches 6.
                        if (recvIndex == recvBuffer[1])
                        {
                            var raw = new byte[recvIndex];
                            Array.Copy(recvBuffer, raw, recvIndex);
                            packet = new DataPacket();
                            // A frame that fails the checksum or marker checks is dropped whole;
                            // its bytes are not searched again for a new marker.
                            if (!packet.ParsePacket(raw))
                                packet = null;
                            readState = ReadState.WAIT_DATA;
                        }
                    }
                    break;
            }

            return packet;
        }

        protected enum ReadState
        {
            WAIT_DATA = 0,
            WAIT_LENGTH,
            LENGTH_SET
        }
    }
}
