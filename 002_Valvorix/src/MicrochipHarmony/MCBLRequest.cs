using System;
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony {
  /// <summary>
  /// Request with only a command; subclasses supply a payload in _data.
  /// </summary>
  public class MCBLRequest : IRequest {


    protected ushort _command;
    protected byte[] _data;

    
    #region Properties
    /// <summary>
    /// Gets the original command
    /// </summary>
    public ushort Command {
      get { return _command; }
    }


    /// <summary>
    /// Gets the MCBL packet related to this request.
    /// </summary>
    public IDataPacket DataPacket {
      // Builds a new packet on each access.
      get { return GetDataPacket(); }
    }
    #endregion


    

    /// <summary>
    /// Class contructor
    /// </summary>
    /// <param name="command"> Command to send.</param>
    public MCBLRequest(ushort command) {

      _command = command;

      // Empty payload
      _data = new byte[0]; 
    }


    /// <summary>
    /// Gets a MCBL packet built using the content of this request.
    /// </summary>
    /// <returns>A newly created MCBLDataPacket</returns>
    protected virtual IDataPacket GetDataPacket() {
      return new MCBLDataPacket(MCBLDataPacketType.REQUEST, _command, _data);
    }

    #region Utility
    /// <summary>
    /// Converts a byte value into an Hex representation (2-bytes string).
    /// </summary>
    /// <param name="value">Value to be converted</param>
    /// <returns> Hexadecimal string.</returns>
    protected static string ToHex(byte value) {
      return value.ToString("X2");
    }


    /// <summary>
    /// Accepts upper and lower case; any other character throws.
    /// </summary>
    protected static int FromHex(char hexChar) {
      char hex = Char.ToUpper(hexChar);
      if (hex >= '0' && hex <= '9')
        return hex - '0';
      if (hex >= 'A' && hex <= 'F')
        return hex - 'A' + 10;
      // Error message shows the upper-cased character.
      throw new Exception("Invalid hex character '" + hex + "'");
    }
    #endregion
  }
}
