using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Valvorix.UsbLibrary
{
  /// <summary>
  /// Event message
  /// </summary>
  public class EventMsgArgs : EventArgs
  {
    /// <summary>
    /// Gets the BGAPI frame packet.
    /// </summary>
    public BGAPIFrame Frame { get; private set; }

    /// <summary>
    /// Class constructor
    /// </summary>
    /// <param name="frame">Event data.</param>
    public EventMsgArgs(BGAPIFrame frame)
    {
      this.Frame = frame;
    }
  }

  /// <summary>
  /// BGAPI frame implementation.
  /// </summary>
  public class BGAPIFrame
  {
    /// <summary>
    /// Raw frame data.
    /// </summary>
    private byte[] _data;

    /// <summary>
    /// Message type byte; the parser accepts 0x20 and 0xA0 here.
    /// </summary>
    public byte HiLen
    {
      get { return _data[0]; }
    }

    /// <summary>
    /// Payload length, 0 to 255, so frames never exceed 259 bytes.
    /// </summary>
    public byte LoLen
    {
      get { return _data[1]; }
    }

    public byte Class
    {
      get { return _data[2]; }
    }

    public byte Method
    {
      get { return _data[3]; }
    }

    public byte[] Payload
    {
      get 
      {
        byte[] data = new byte[LoLen];
        // Constructors guarantee at least LoLen payload bytes.
        Array.Copy(_data, 4, data, 0, LoLen <= _data.Length - 4 ? LoLen : _data.Length);
        return data;
      }
    }

    public byte[] Data
    {
      get { return _data; }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BGAPIFrame"/> class.
    /// </summary>
    /// <param name="data">Bytes.</param>
    public BGAPIFrame(byte[] data)
    {
      if (data.Length < 4)
        throw new ArgumentException("Array length of \"data\" must be at least 4 bytes");
      // Data longer than 4 + length is accepted and kept.
      if (data[1] + 4 > data.Length)
        throw new ArgumentException("Array length of \"data\" is less than payload length");

      _data = data;
    }

    public BGAPIFrame(byte msgType, byte msgClass, byte msgID, byte[] payload)
    {
      _data = new byte[4 + payload.Length];

      _data[0] = msgType;
      // Payload longer than 255 bytes would wrap the length field.
      _data[1] = (byte)payload.Length;
      _data[2] = msgClass;
      _data[3] = msgID;

      Array.Copy(payload, 0, _data, 4, payload.Length);
    }

    /// <summary>
    /// Returns a <see cref="System.String"/> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String"/> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();

      foreach (byte b in _data)
        sb.Append(b.ToString("X2"));

      return sb.ToString();
    }

    /// <summary>
    /// Equality compares only type, class and method, not payload, so a response can be matched to
    /// its command.
    /// </summary>
    public override bool Equals(object obj)
    {
      BGAPIFrame frame = obj as BGAPIFrame;
      return (frame != null) && ((frame.HiLen == this.HiLen) && (frame.Class == this.Class) && (frame.Method == this.Method));
    }

    public override int GetHashCode()
    {
      // Uses the same three fields as Equals.
      return (this.HiLen << 24) | (this.Class << 8) | (this.Method);
    }
  }

  /// <summary>
  /// Incoming asynchronous event parsing (byte by byte).
  /// </summary>
  public class BGAPIParser
  {
    /// <summary>
    /// Starts with room for type and length; resized once the length is known.
    /// </summary>
    private byte[] buffer = new byte[2];

    // current byte
    private int parsePos;

    /// <summary>
    /// Parse incoming data, byte by byte, emiting frame for each new event.
    /// </summary>
    /// <param name="b">Current incoming byte.</param>
    /// <returns>A complete frame, if the last byte received was the last of a frame. 
    /// Otherwise null.</returns>
    public BGAPIFrame Add(byte b)
    {
      if (parsePos == 0) // FIRST CHARACTER OF NEW FRAME
      {
        // Other bytes before a frame start are dropped to resync.
        if (b == 0xA0 || b == 0x20) // CHARACTER INCOMING
          buffer[parsePos++] = b;
        // IF CHARACTER NOT VALID IGNORE IT
      }
      else if (parsePos < 4) // FRAME HEADER
      {
        if (parsePos == 1)  // LENGTH BYTE: BUFFER IS RESIZED FOR HEADER AND PAYLOAD
          Array.Resize(ref buffer, 4 + b);
        buffer[parsePos++] = b;
      }
      else if (parsePos - 4 < buffer[1]) // CONTINUE ADDING PAYLOAD CHARACTERS UNTIL FRAME IS COMPLETE
      {
        buffer[parsePos++] = b;
      }

      // Also fires with a zero-length payload right after the 4-byte header.
      if (parsePos >= 4 && parsePos - 4 == buffer[1])  // WHEN PAYLOAD LENGTH MATCHES BUFFER FRAME SIZE VALIDATE FRAME
      {
        byte[] frame = new byte[buffer.Length];
        buffer.CopyTo(frame, 0);
        // Fresh buffer, since the returned frame keeps the copied array.
        buffer = new byte[2];
        parsePos = 0;
        return new BGAPIFrame(frame);
      }
      return null;
    }
  }

  /// <summary>
  /// A pending command instance.
  /// </summary>
  public class BGAPICmd
  {
    /// <summary>
    /// Command
    /// </summary>
    public BGAPIFrame Command;

    /// <summary>
    /// Response (received after ResponseEvent is triggered)
    /// </summary>
    public BGAPIFrame Response;

    /// <summary>
    /// Event to unlock a thread waiting for response, when response is received
    /// or timeout expired
    /// </summary>
    public System.Threading.AutoResetEvent ResponseEvent;

    /// <summary>
    /// Command issuer can set it to true if a timeout expired before response
    /// is received. Manager knows that response must be ignored and remove 
    /// (and delete) it from pending commands.
    /// </summary>
    public bool Expired;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="command">Command to be issued</param>
    public BGAPICmd(BGAPIFrame command)
    {
      Command = command;
      // Starts unsignaled; the waiter blocks until the response arrives or times out.
      ResponseEvent = new System.Threading.AutoResetEvent(false);
      Expired = false;
    }
  }
}
