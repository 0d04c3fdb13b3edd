namespace Valvorix.UsbLibrary {
  /// <summary>
  /// Base class for BT discovery filters. This class implements the Chain Of Responsibility pattern.
  /// </summary>
  public abstract class BTDiscoveryFilter : IBTDiscoveryFilter
  {
    /// <summary>
    /// Next filter in the chain; null ends the chain.
    /// </summary>
    protected IBTDiscoveryFilter childFilter;

    /// <summary>
    /// Indicates whether a BT device shall be discovered during BT discovery.
    /// </summary>
    /// <param name="deviceInfo">Device to be checked</param>
    /// <returns>True: device shall be discovered.</returns>
    public bool Filter(BTDiscoveryInfo deviceInfo)
    {
      if (!FilterImpl(deviceInfo))
        return false;
      // All filters in the chain must accept the device; the first refusal stops evaluation.
      return (childFilter == null) || childFilter.Filter(deviceInfo);
    }

    /// <summary>
    /// Indicates whether a BT device shall be discovered during BT discovery.
    /// Implements specific filter process.
    /// </summary>
    /// <param name="deviceInfo">Device to check</param>
    /// <returns>True: device shall be discovered.</returns>
    protected abstract bool FilterImpl(BTDiscoveryInfo deviceInfo);

    /// <summary>
    /// Without a child this filter is the last in the chain.
    /// </summary>
    public BTDiscoveryFilter() { }

    public BTDiscoveryFilter(IBTDiscoveryFilter childFilter)
    {
      this.childFilter = childFilter;
    }
  }
}
