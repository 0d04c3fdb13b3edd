using System;

using System.Collections.Generic;
using System.Linq;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony {
  /// <summary>
  /// Microchip low level packet parser.
  /// </summary>
  public class MCBLDataPacketParser : IDataPacketParser {

    #region Utility

    /// <summary>
    /// Parsing state.
    /// </summary>
    protected enum ReadState {
      /// <summary>
      /// Only the escape flag and the buffer are actually used as state here.
      /// </summary>
      WAIT_DATA,    // Waiting for SOH in the incomed data stream
      WAIT_LENGTH,  // Waiting for the length field of the frame
      LENGTH_SET,   // Length is set and parser is expecting data bytes.
    } // enum ReadState


    /// <summary>
    /// Set after a DLE so the next byte is stored as data even if it equals SOH, EOT or DLE.
    /// </summary>
    private bool escaped;

    protected List<byte> recvBuffer = new List<byte>();
    
    #endregion


    /// <summary>
    /// Class constructor.
    /// </summary>
    public MCBLDataPacketParser() {
      Reset();
    }

    #region IDataPakcetParser implementation

    /// <summary>
    /// Called for every byte read from the port (USB, serial...). The byte is added to the 
    /// frame being received, handling SOH, EOT and DLE escaping.
    /// 
    /// When a complete frame with a valid CRC has been received, the packet is returned, 
    /// otherwise null is returned.
    /// 
    /// The state of the parser (the current packet partial parsing state) is stored
    /// in class members.
    /// </summary>
    /// <param name="data">Byte to be parsed.</param>
    /// <returns>The packet found or null if no packet is found.</returns>
    public virtual IDataPacket Parse(byte data) {

      MCBLDataPacket pkt = null;

      if(!escaped) {
        switch(data) {
          case MCBLDataPacket.SOH:
            // A new SOH discards any partial frame in progress.
            this.recvBuffer = new List<byte> { data };
            break;
          case MCBLDataPacket.EOT:
            // An EOT without a preceding SOH is ignored.
            if(this.recvBuffer.Count > 0) {    // only if (SOH was parsed)
              this.recvBuffer.Add(data);
              pkt = new MCBLDataPacket();
              if(!pkt.ParsePacket(this.recvBuffer.ToArray()))
                pkt = null;
              // Buffer is emptied on both valid and invalid frames, so bytes until the next SOH
              // are dropped.
              this.recvBuffer.Clear();
            }
            break;
          case MCBLDataPacket.DLE:
            this.escaped = true;
            break;
          default:
            // Bytes outside a frame are ignored.
            if(this.recvBuffer.Count > 0) {
              this.recvBuffer.Add(data);
            }
            break;
        }
      } else {
        this.escaped = false;
        // An escaped byte is stored even when no SOH was seen yet, so a later frame start is still
        // needed to reset the buffer.
        if(this.recvBuffer != null) {
          this.recvBuffer.Add(data);
        }
      }
      return pkt;
    } // Parse
    #endregion




    /// <summary>
    /// Clears internal data structures to make parser ready to parse a new packet.
    /// </summary>
    public void Reset() {

      // The escape flag is left as it is.
      recvBuffer.Clear();
    }  // Reset





    
  }
}
