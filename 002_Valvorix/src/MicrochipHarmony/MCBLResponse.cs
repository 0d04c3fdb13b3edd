/*
 * Holds the packet received for a request together with a validity flag. SetDataPacket stores the
 * packet and marks the response valid, while Clear and FlagInvalid mark it invalid again.
 */
using Valvorix.HIDProtocol.Core;

namespace Valvorix.MicrochipHarmony {
  public class MCBLResponse : IResponse 
  {
  
    
    #region Attributes
    protected string _parseErrorMsg;
    /// <summary>
    /// Starts true, so IsValid is false until SetDataPacket runs.
    /// </summary>
    protected bool _parseError = true;
    protected MCBLDataPacketParser _parser;
    private MCBLDataPacket packet;
    #endregion


    #region IResponse implementation
    public IDataPacket DataPacket {
      get { return packet;  }
    }

    public bool IsValid {
      get { return !_parseError; }
    }

    public bool IsErrorResponse {
      get { return false; }
    }

    /// <summary>
    /// Resets only the flag; the stored packet and message stay.
    /// </summary>
    public void Clear() {
      _parseError = true;
    }

    public IDataPacketParser Parser {
      get { return _parser;  }
      set { 
        _parser = value as MCBLDataPacketParser;
      }
    }

    public virtual void SetDataPacket(IDataPacket packet) {
      _parseError = false;
      this.packet = packet as MCBLDataPacket;
    }
    #endregion


    protected void FlagInvalid(string msg) {
      _parseError = true;
      _parseErrorMsg = msg;
    }
  }
}
