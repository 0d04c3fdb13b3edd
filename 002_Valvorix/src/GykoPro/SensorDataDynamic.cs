/*
 * Decodes one sensor sample packet into a timestamp plus optional acceleration, gyro and
 * quaternion values, and renders that sample as display text or as a CSV row. FromBytes reads the
 * timestamp first and then only the blocks whose flag is set in the output mode, so the caller
 * must pass the same flags the packet was produced with. ToString and ToCsv emit only the values
 * that are present, so the number of output fields varies with the mode.
 */
namespace Valvorix.GykoPro
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using Valvorix.HIDProtocol;
    using Valvorix.HIDProtocol.GykoPro;

    public class SensorDataDynamic : ISensorData
    {
        #region Structures

        /// <summary>
        /// Three single-precision axis values filled from 12 consecutive bytes.
        /// </summary>
        public struct XYZValue
        {
            public float x;
            public float y;
            public float z;
        }

        /// <summary>
        /// Four single-precision components filled from 16 consecutive bytes in x, y, z, w order.
        /// </summary>
        public struct QuaternionValue
        {
            public float x;
            public float y;
            public float z;
            public float w;
        }

        #endregion


        #region Properties

        /// <summary>
        /// FromBytes sets only the low 24 bits, so decoded values range from 0 to 16777215.
        /// </summary>
        public uint Timestamp { get; set; }

        /// <summary>
        /// Null when the matching output mode flag was not set for the decoded packet.
        /// </summary>
        public XYZValue? Accel { get; set; }
        public XYZValue? Gyro { get; set; }
        public QuaternionValue? Quaternion { get; set; }

        #endregion


        #region Static Methods

        /// <summary>
        /// Throws ArgumentOutOfRangeException naming the length needed by the first block that does
        /// not fit; bytes after the last enabled block are ignored.
        /// </summary>
        public static SensorDataDynamic FromBytes(byte[] data, OutputModeFlagsEnum outputMode)
        {
            XYZValue? accel = null;
            XYZValue? gyro = null;
            QuaternionValue? quat = null;

            if (data.Length < 3)
            {
                throw new ArgumentOutOfRangeException("data", String.Format("Must have a length of at least {0} bytes", 3));
            }

            // Little-endian 24-bit value: bytes 0x10, 0x27, 0x00 give 0x002710 = 10000.
            UInt32 timestamp = (UInt32)(data[0] | (data[1] << 8) | (data[2] << 16));

            // Blocks are packed back to back, so each block's offset depends on which earlier
            // flags are set; with only ACCELERATION and QUATERNIONS, the quaternion starts at byte
            // 15 and the packet needs 31 bytes.
            int next_offset = 3;


            if (outputMode.HasFlag(OutputModeFlagsEnum.ACCELERATION))
            {
                // The whole block is checked before reading, so a short packet fails with this
                // length message rather than inside BitConverter.
                if (data.Length < (next_offset + 12))
                {
                    throw new ArgumentOutOfRangeException("data", String.Format("Must have a length of at least {0} bytes", (next_offset + 12)));
                }

                // BitConverter.ToSingle reads in host byte order, so the floats decode as sent
                // only when host and packet byte order agree.
                accel = new XYZValue()
                {
                    x = BitConverter.ToSingle(data, next_offset),
                    y = BitConverter.ToSingle(data, next_offset + 4),
                    z = BitConverter.ToSingle(data, next_offset + 8),
                };

                next_offset += 12;
            }

            if (outputMode.HasFlag(OutputModeFlagsEnum.GYRO))
            {
                if (data.Length < (next_offset + 12))
                {
                    throw new ArgumentOutOfRangeException("data", String.Format("Must have a length of at least {0} bytes", (next_offset + 12)));
                }

                gyro = new XYZValue()
                {
                    x = BitConverter.ToSingle(data, next_offset),
                    y = BitConverter.ToSingle(data, next_offset + 4),
                    z = BitConverter.ToSingle(data, next_offset + 8),
                };

                next_offset += 12;
            }

            if (outputMode.HasFlag(OutputModeFlagsEnum.QUATERNIONS))
            {
                if (data.Length < (next_offset + 16))
                {
                    throw new ArgumentOutOfRangeException("data", String.Format("Must have a length of at least {0} bytes", (next_offset + 16)));
                }

                quat = new QuaternionValue()
                {
                    x = BitConverter.ToSingle(data, next_offset),
                    y = BitConverter.ToSingle(data, next_offset + 4),
                    z = BitConverter.ToSingle(data, next_offset + 8),
                    w = BitConverter.ToSingle(data, next_offset + 12),
                };

                next_offset += 16;
            }


            return new SensorDataDynamic()
            {
                Timestamp = timestamp,
                Accel = accel,
                Gyro = gyro,
                Quaternion = quat,
            };
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Formats with the current culture, so the decimal separator can vary and the text is
        /// meant for display rather than parsing.
        /// </summary>
        public override string ToString()
        {
            StringBuilder str = new StringBuilder();

            // Produces the timestamp, then " | "-separated groups and a line break, e.g. "[10000]
            // | 0.010 -0.020 9.810" when only acceleration is present.
            str.AppendFormat("[{0}]", Timestamp.ToString());

            if (Accel != null)
            {
                str.AppendFormat(" | {0:0.000} {1:0.000} {2:0.000}", Accel.Value.x, Accel.Value.y, Accel.Value.z);
            }

            if (Gyro != null)
            {
                str.AppendFormat(" | {0:0.000} {1:0.000} {2:0.000}", Gyro.Value.x, Gyro.Value.y, Gyro.Value.z);
            }

            if (Quaternion != null)
            {
                // Prints w first, unlike the x, y, z, w order in which the components are read.
                str.AppendFormat(" | {0:0.000} {1:0.000} {2:0.000} {3:0.000}",
                     Quaternion.Value.w, Quaternion.Value.x, Quaternion.Value.y, Quaternion.Value.z);
            }


            str.AppendLine();

            return str.ToString();
        }

        /// <summary>
        /// Builds one row with no header and no line break: one timestamp column, plus 3 per vector
        /// and 4 for the quaternion, so 11 columns with everything present.
        /// </summary>
        public string ToCsv()
        {
            List<string> cells = new List<string>();

            cells.Add(this.Timestamp.ToString());

            if (Accel != null)
            {
                // Invariant culture keeps the decimal point as '.', which would otherwise clash
                // with the ',' separator in decimal-comma cultures.
                cells.Add(Accel.Value.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Accel.Value.y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Accel.Value.z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            }

            if (Gyro != null)
            {
                cells.Add(Gyro.Value.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Gyro.Value.y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Gyro.Value.z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            }

            if (Quaternion != null)
            {
                // Same w-first order as ToString.
                cells.Add(Quaternion.Value.w.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Quaternion.Value.x.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Quaternion.Value.y.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
                cells.Add(Quaternion.Value.z.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture));
            }


            return String.Join(",", cells);
        }

        #endregion
    }
}
