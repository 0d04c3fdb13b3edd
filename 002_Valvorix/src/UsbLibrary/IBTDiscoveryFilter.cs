/*
 * Accept-or-reject predicate on a discovered device, passed optionally to Discovery.
 */
namespace Valvorix.UsbLibrary
{
    public interface IBTDiscoveryFilter
    {
        bool Filter(BTDiscoveryInfo deviceInfo);
    }
}
