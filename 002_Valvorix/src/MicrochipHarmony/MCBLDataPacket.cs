using System;
using System.Collections.Generic;
using System.Linq;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony {
  /// <summary>
  /// Microchip low level packet, according to Protocol 2.0 packet format.
  /// </summary>
  public class MCBLDataPacket : IDataPacket {

    #region Constants

    /// <summary>
    /// Byte value. 
    /// This value identifies the start of a new frame.
    /// </summary>
    public const int SOH = 0x01;

    /// <summary>
    /// Byte value. 
    /// This value identifies the End of a frame.
    /// </summary>
    public const int EOT = 0x04;

    /// <summary>
    /// Byte value. 
    /// A single occurrence of this character preceding a SOH, STX, ETX, or NACK 
    /// identifies a byte as being control data. A double occurrence of this character 
    /// indicates that the character is part of the data within the packet.
    /// </summary>
    public const int DLE = 0x10;

    /// <summary>
    /// The 12-bit shift in the CRC routines that brings the CRC's top nibble down; changing it
    /// changes every checksum.
    /// </summary>
    public const int CRC_TOP_NIBBLE_SHIFT = 12;

    #endregion





    #region Attributes

    protected byte[] _frameData;
    protected MCBLDataPacketType _type;
    protected byte[] _payload;
    protected ushort _command;

    #endregion



    #region Properties

    public MCBLDataPacketType Type {
      get { return _type; }
    }

    public byte[] Payload {
      get { return _payload;  }
    }

    public ushort Command {
      get { return _command; }
    }

    public byte[] Data {
      get { return _frameData; }
    }

    public bool IsResponse {
      get { return _type == MCBLDataPacketType.RESPONSE; }
    }

    public IDataPacketReader Reader {
      get { throw new NotSupportedException();  }
    }

    #endregion


    internal MCBLDataPacket() {

    }


    public MCBLDataPacket(MCBLDataPacketType type, ushort command, byte[] payload) {
      this._type = type;
      this._payload = payload;
      this._command = command;
      this.CreateFrame();
    }


    
    /// <summary>
    /// Frame is SOH, command byte, payload, CRC16 low then high, EOT, with SOH, EOT and DLE escaped
    /// by a preceding DLE. Only the low byte of the command is sent.
    /// </summary>
    protected virtual void CreateFrame() {

      List<byte> unescapedData = new List<byte>();

      #region Adding command + payload
      // Command
      unescapedData.Add((byte)this.Command);

      // Payload
      unescapedData.AddRange(_payload);
      #endregion


      #region Calculating CRC16
      // CRC covers command and payload before escaping; SOH and EOT are never part of it.
      ushort crc = CalcCRC16(unescapedData.ToArray());
      #endregion


      #region Adding CRC16
      unescapedData.Add((byte)(crc & 0xff));
      unescapedData.Add((byte)(((crc >> 8) & 0xff)));
      #endregion


      #region DLE escaping and final frame buildup
      // NOTE: we will insert DLE characters once the frame data already has been assembled.
      // That means, we have to first assemble the frame data and then start inserting escape bytes.
      // Otherwise, the frame CRC would be invalid because the checksum calculation includes 
      // the DLE bytes as if they were valid data.

      // Creating the MCBL frame
      // We need to add SOH at the beginning and EOT at the end. Also, we need
      // to add DLE escape bytes in the data if needed.

      // Creating the frame list big enough to have as many items as needed
      List<byte> frameData = new List<byte>(2 + unescapedData.Count);


      // Adding SOH
      frameData.Add(MCBLDataPacket.SOH);

      // Handling DLE escaping of data and adding each byte to the frame
      foreach(byte b in unescapedData) {

        // First adding again a DLE if the current byte needs to be escaped
        // That means that current byte is either SOH, EOT or DLE itself
        if((b == MCBLDataPacket.SOH) || (b == MCBLDataPacket.EOT)
          || (b == MCBLDataPacket.DLE)) {
          // An escaped byte grows the frame by one, so the final length is 5 + payload length +
          // number of escaped bytes.
          frameData.Add(MCBLDataPacket.DLE);
        } // if

        frameData.Add(b);
      } // foreach

      // Adding EOT
      frameData.Add(MCBLDataPacket.EOT);
      #endregion

      this._frameData = frameData.ToArray();
    } // CreateFrame




    /// <summary>
    /// Expects a frame whose DLE escapes were already removed by the parser; the CRC is checked
    /// over the raw bytes between SOH and the CRC.
    /// </summary>
    public virtual bool ParsePacket(byte[] data) {

      #region Data length check
      // NOTE: the algorithm is based on the fact that the data parsing routine returns
      // a packet only when a complete frame has been received, with its correct CRC
      // If the CRC is not correct, the routine will skip the current frame start any wait for
      // the next incoming frame start

      // Data MUST have a least 5 items:
      // 1 - SOH
      // 2 - Command byte
      // 3 - 2 bytes of CRC
      // 4 - EOT
      if(data.Length < 5)
        return false;
      #endregion


      #region Frame markers check
      // Frame must start with SOH and end with EOT
      // NOTE: no need to check DLE usage since the parser handles that
      if(data.First() != MCBLDataPacket.SOH)
        return false;
      if(data.Last() != MCBLDataPacket.EOT)
        return false;
      #endregion


      #region CRC check
      // CRC check
      byte crcLow = data[data.Length - 3];
      // CRC is little-endian on the wire: low byte at Length-3, high byte at Length-2.
      ushort crcReceived = (ushort)((data[data.Length - 2] << 8) | (crcLow));

      // Skips SOH and takes command plus payload: for a 7-byte frame that is bytes 1..3.
      ushort crc = CalcCRC16(data.Skip(1).Take(data.Length - 4).ToArray());

      if(crcReceived != crc)
        return false;
      #endregion


      #region Fields filling
      // Any parsed frame is treated as a response.
      this._type = MCBLDataPacketType.RESPONSE;
      this._command = data[1];

      // Payload is as long as the received data block less 5 bytes:
      // -1 SOH, -1 command, -2 CRC and -1 EOT
      this._payload = data.Skip(2). 
        Take(data.Length-5).ToArray();

      // Store frame data
      this._frameData = data;
      #endregion

      return true;
    } // ParsePacket




    #region Utility
    /// <summary>
    /// Nibble table for the polynomial 0x1021, processed four bits at a time.
    /// </summary>
    static ushort[] crc_table = new ushort[] {
                                                         0x0000, 0x1021, 0x2042, 0x3063,
                                                         0x4084, 0x50a5, 0x60c6, 0x70e7,
                                                         0x8108, 0x9129, 0xa14a, 0xb16b,
                                                         0xc18c, 0xd1ad, 0xe1ce, 0xf1ef};

    /// <summary>
    /// Single-byte step, for running a CRC over data fed one byte at a time; results match the
    /// array overload when started from 0.
    /// </summary>
    public static UInt16 CalcCRC16(UInt16 crc, byte b) {
      UInt32 tableIndex;
      // Top 4 bits of the CRC combined with the high nibble of the byte, then the low nibble
      // below.
      tableIndex = (UInt32)(crc >> CRC_TOP_NIBBLE_SHIFT ^ b >> 4);
      crc = (UInt16)(crc_table[tableIndex & 0x0f] ^ crc << 4);
      tableIndex = (UInt32)(crc >> CRC_TOP_NIBBLE_SHIFT ^ b);
      crc = (UInt16)(crc_table[tableIndex & 0x0f] ^ crc << 4);
      return crc;
    } // CalcCRC16 (1)

    public static UInt16 CalcCRC16(byte[] data) {
      UInt32 tableIndex;
      // Initial value 0; an empty array returns 0.
      UInt16 crc = 0;
      int offset = 0;
      int size = data.Length;
      while (offset < size) {
        byte b = data[offset++];
        tableIndex = (UInt32)(crc >> CRC_TOP_NIBBLE_SHIFT ^ b >> 4);
        crc = (UInt16)(crc_table[tableIndex & 0x0f] ^ crc << 4);
        tableIndex = (UInt32)(crc >> CRC_TOP_NIBBLE_SHIFT ^ b);
        crc = (UInt16)(crc_table[tableIndex & 0x0f] ^ crc << 4);
      }
      return (ushort)(crc & 0xffff);
    } // CalcCRC16 (2)
    #endregion
  }
}
