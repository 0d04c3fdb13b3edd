/*
 * Parses Bluetooth address strings by length: 12 characters are a public address, while 14
 * characters carry a two-character type prefix that becomes AddressType, leaving the rest as
 * DeviceAddress. Address rebuilds the prefixed form from the two parts. Equality and hashing use
 * only DeviceAddress, so a public and a static form of the same device address compare equal.
 */
using System;

namespace Valvorix.UsbLibrary
{
    public class BTAddress : IEquatable<BTAddress>
    {
        public enum BTAddressType
        {
            PUBLIC = 0,
            RANDOM_PRIVATE_RESOLVABLE = 1,
            RANDOM_PRIVATE_NONRESOLVABLE = 2,
            STATIC = 3,
            UNSPECIFIED = 4
        }

        public string RawAddress { get; set; }

        public BTAddressType AddressType { get; set; }

        public string DeviceAddress { get; set; }

        /// <summary>
        /// Inverse of FromAddress for the prefixed types: "03112233445566" parses to STATIC with
        /// DeviceAddress "112233445566", and Address returns "03112233445566" again.
        /// </summary>
        public string Address
        {
            get
            {
                switch (AddressType)
                {
                    case BTAddressType.PUBLIC:
                        return DeviceAddress;
                    case BTAddressType.STATIC:
                        return "03" + DeviceAddress;
                    case BTAddressType.RANDOM_PRIVATE_RESOLVABLE:
                        return "01" + DeviceAddress;
                    case BTAddressType.RANDOM_PRIVATE_NONRESOLVABLE:
                        return "00" + DeviceAddress;
                    case BTAddressType.UNSPECIFIED:
                    default:
                        return DeviceAddress;
                }
            }
        }


        /// <summary>
        /// Any other length, or 14 characters with an unknown prefix, gives UNSPECIFIED; a null
        /// string throws on the Length access.
        /// </summary>
        public static BTAddressType GetAddressType(string addr)
        {
            if (addr.Length == 12)
            {
                return BTAddressType.PUBLIC;
            }
            else if (addr.Length == 14)
            {
                string prefix = addr.Substring(0, 2);
                if (prefix == "03")
                {
                    return BTAddressType.STATIC;
                }
                else if (prefix == "01")
                {
                    return BTAddressType.RANDOM_PRIVATE_RESOLVABLE;
                }
                else if (prefix == "00")
                {
                    return BTAddressType.RANDOM_PRIVATE_NONRESOLVABLE;
                }
                else
                {
                    return BTAddressType.UNSPECIFIED;
                }
            }

            return BTAddressType.UNSPECIFIED;
        }

        /// <summary>
        /// For PUBLIC and UNSPECIFIED the whole input is kept, so a 14-character string with an
        /// unknown prefix keeps that prefix in DeviceAddress.
        /// </summary>
        public static BTAddress FromAddress(string macAddr)
        {
            BTAddressType addrType = GetAddressType(macAddr);

            return new BTAddress()
            {
                RawAddress = macAddr,
                AddressType = addrType,
                DeviceAddress = (addrType == BTAddressType.PUBLIC || addrType == BTAddressType.UNSPECIFIED) ? macAddr : macAddr.Substring(2)
            };
        }

        public override string ToString()
        {
            return Address;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as BTAddress);
        }

        /// <summary>
        /// Matches Equals because both use only DeviceAddress; throws if DeviceAddress is null.
        /// </summary>
        public override int GetHashCode()
        {
            return DeviceAddress.GetHashCode();
        }

        #region IEquatable<BTAddress> Members

        public bool Equals(BTAddress other)
        {
            // With no == operator defined for the class, this is a reference check against null.
            if (other == null)
            {
                return false;
            }

            return DeviceAddress.Equals(other.DeviceAddress);
        }

        #endregion
    }
}
