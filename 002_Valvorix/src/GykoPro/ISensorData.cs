/*
 * Sensor sample contract: unsigned 32-bit timestamp plus text and CSV output.
 */
using System;

namespace Valvorix.GykoPro
{
    public interface ISensorData
    {
        UInt32 Timestamp { get; set; }

        string ToString();

        string ToCsv();
    }
}
