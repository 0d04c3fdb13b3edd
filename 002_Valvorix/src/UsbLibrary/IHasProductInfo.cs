/*
 * Exposes a ProductInfo, the type passed to dongle lookup.
 */
namespace Valvorix.UsbLibrary
{
    public interface IHasProductInfo
    {
        ProductInfo ProductInfo { get; }
    }
}
