using System;
using Valvorix.HIDProtocol.GykoPro;

namespace Valvorix.GykoPro
{
    /// <summary>
    /// Sensor stream frame: 0x00, 0x80, then the sample payload that SensorDataDynamic.FromBytes
    /// reads (3-byte timestamp and the parts the output mode enables), so its length follows from
    /// the mode. The 0x80 marker has its high bit set, which keeps a frame apart from a reply in
    /// the stream (0x00 followed by a byte with the high bit clear).
    /// </summary>
    public class SensorOutputFrameParser : ISensorDataParser
    {
        public const byte FRAME_START = 0x00;
        public const byte FRAME_MARKER = 0x80;

        private readonly OutputModeFlagsEnum outputMode;
        private readonly byte[] frame;
        private int frameIndex;

        public SensorOutputFrameParser(OutputModeFlagsEnum outputMode)
        {
            this.outputMode = outputMode;
            frame = new byte[2 + PayloadLength(outputMode)];
        }

        public static int PayloadLength(OutputModeFlagsEnum outputMode)
        {
            return 3
                + (outputMode.HasFlag(OutputModeFlagsEnum.ACCELERATION) ? 12 : 0)
                + (outputMode.HasFlag(OutputModeFlagsEnum.GYRO) ? 12 : 0)
                + (outputMode.HasFlag(OutputModeFlagsEnum.QUATERNIONS) ? 16 : 0);
        }

        /// <summary>
        /// Returns a sample when b completes a frame, otherwise null. Bytes before a frame start
        /// are skipped.
        /// </summary>
        public ISensorData Parse(byte b)
        {
            if (frameIndex == 0 && b != FRAME_START)
            {
                return null;
            }
            if (frameIndex == 1 && b != FRAME_MARKER)
            {
                frameIndex = b == FRAME_START ? 1 : 0;
                return null;
            }
            frame[frameIndex++] = b;
            if (frameIndex < frame.Length)
            {
                return null;
            }
            frameIndex = 0;
            return ParseExact(frame);
        }

        /// <summary>
        /// Decodes one whole frame; null when its start or length does not fit the output mode.
        /// </summary>
        public ISensorData ParseExact(byte[] frame)
        {
            if (frame.Length != this.frame.Length || frame[0] != FRAME_START || frame[1] != FRAME_MARKER)
            {
                return null;
            }
            byte[] payload = new byte[frame.Length - 2];
            Array.Copy(frame, 2, payload, 0, payload.Length);
            return SensorDataDynamic.FromBytes(payload, outputMode);
        }
    }
}
