using System;

namespace Valvorix.GykoPro
{
    /// <summary>
    /// One sample decoded from the sensor stream.
    /// </summary>
    public class SensorDataEventArgs : EventArgs
    {
        public ISensorData SensorData { get; private set; }

        public SensorDataEventArgs(ISensorData sensorData)
        {
            SensorData = sensorData;
        }
    }
}
