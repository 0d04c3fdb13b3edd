/*
 * The interfaces defined in this file are used throughout the lib
 */
namespace Valvorix.HIDProtocol.Core
{
    using Valvorix.UsbLibrary;
    using System;

    /// <summary>
    /// The interface for a command packet
    /// </summary>
    public interface IPacket : IDataPacket
    {
    }


    /// <summary>
    /// Defines a package and defines how to encode and decode it
    /// </summary>
    public interface IPackageProtocol
    {
        /// <summary>
        /// Writes the encoded packet into buf and reports its size in outLen.
        /// </summary>
        Boolean Encode(IDataPacket dp, Byte[] buf, out UInt32 outLen);
        Boolean Decode(IDataPacket dp, Byte[] data, UInt32 len);
    }

    /// <summary>
    /// Was a packet correctly sent and answered? - and other error conditions
    /// </summary>
    public interface IPackageController
    {
        /// <summary>
        /// Sends a packet and returns the matching response. The overload also takes a response to
        /// fill and a timeout.
        /// </summary>
        IResponse Procedure(IPacket pkt);
        IResponse Procedure(IPacket send, IResponse recv, int timeout);
    }
}
