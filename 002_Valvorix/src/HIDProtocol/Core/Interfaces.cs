/*
 * The interfaces defined in this file are used throughout the lib
 */
namespace Valvorix.HIDProtocol.Core
{
    using Valvorix.UsbLibrary;
    using System;

    /// <summary>
    /// The most basic interface - a device packet
    /// </summary>
    public interface IDataPacket
    {
        Byte[] Payload { get; }
        Boolean FromByteArray(Byte[] bytes);
        Byte[] ToByteArray();
    }


    /// <summary>
    /// The interface for a command packet
    /// </summary>
    public interface IPacket : IDataPacket
    {
    }


    /// <summary>
    /// The interface for a response packet
    /// </summary>
    public interface IResponse : IDataPacket
    {
        UInt16 Id { get; }
        Boolean AckOk { get; }
        Int16 AckCode { get; set; }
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
        Boolean Decode(IDataPacket dp, Byte[] d, UInt32 len);
    }

    /// <summary>
    /// Defines what a communication transport should be able to do
    /// </summary>
    public interface ITransport
    {
        event EventHandler<TransportDataReceivedEventArgs> DataReceived;

        void Open();
        void Close();
        void Flush();

        UInt32 Write(Byte[] data);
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
