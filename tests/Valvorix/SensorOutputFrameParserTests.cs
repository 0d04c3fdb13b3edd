using System;
using System.Linq;
using Valvorix.GykoPro;
using Valvorix.HIDProtocol.GykoPro;
using Xunit;

namespace Tests.Valvorix
{
    public class SensorOutputFrameParserTests
    {
        [Fact]
        public void FrameSplitAcrossCallsAfterNoiseGivesOneSample()
        {
            var parser = new SensorOutputFrameParser(OutputModeFlagsEnum.ACCELERATION);
            byte[] frame = new byte[] { 0x00, 0x80, 0x10, 0x27, 0x00 }
                .Concat(BitConverter.GetBytes(1.5f)).Concat(BitConverter.GetBytes(-2f)).Concat(BitConverter.GetBytes(9.81f)).ToArray();
            // Noise, including a start byte without the marker, before the frame.
            byte[] stream = new byte[] { 0x21, 0x00, 0x33, 0x7F }.Concat(frame).ToArray();

            ISensorData sample = null;
            int completed = 0;
            foreach (byte b in stream)
            {
                ISensorData s = parser.Parse(b);
                if (s != null)
                {
                    sample = s;
                    completed++;
                }
            }

            Assert.Equal(1, completed);
            var data = (SensorDataDynamic)sample;
            Assert.Equal(10000u, data.Timestamp);
            Assert.Equal(-2f, data.Accel.Value.y);
            Assert.Null(data.Gyro);
        }
    }
}
