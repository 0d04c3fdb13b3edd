/*
 * Turns incoming sensor bytes into samples, per byte or per whole frame.
 */
namespace Valvorix.GykoPro
{
    public interface ISensorDataParser
    {
        ISensorData Parse(byte b);

        ISensorData ParseExact(byte[] frame);
    }
}
