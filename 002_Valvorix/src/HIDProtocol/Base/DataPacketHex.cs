/*
 * Represents one ASCII-hex frame: a marker, a four-digit total length, a four-digit command, the
 * payload digits, a two-digit checksum and a carriage return. The static Parse methods create an
 * instance and run ParsePacket, which checks every part of the text before storing anything. Bad
 * input makes Parse return null rather than throw. Payload values are read through the
 * DataPacketHexReader built over the payload digits.
 */
using Valvorix.HIDProtocol.Core;
using System;
using System.Text;

namespace Valvorix.HIDProtocol.Base
{
	public class DataPacketHex : DataPacket
	{
		// Max length of hex encoded data packet (payload length 256 + protocol wrapping)
		public const int MAX_PACKET_SIZE_IN_HEX = 268;

		// Min length of hex encoded data packet (no payload, just protocol wrapping)
		public const int MIN_PACKET_SIZE_IN_HEX = 12;

		/// <summary>
		/// Payload kept as hex text; _payload holds the ASCII codes of these same characters, not
		/// decoded bytes.
		/// </summary>
		private string _payloadHex;

		internal DataPacketHex() : base()
		{
			// An empty reader keeps _reader non-null before any successful parse.
			_reader = new DataPacketHexReader(string.Empty);
		}
		
		public new static DataPacketHex Parse(byte[] rawPacket)
		{
			return Parse(Encoding.ASCII.GetString(rawPacket));
		}
		
		public new static DataPacketHex Parse(string hexStr)
		{
			var dataPacketHex = new DataPacketHex();
			return dataPacketHex.ParsePacket(hexStr) ? dataPacketHex : null;
		}

		public override bool ParsePacket(byte[] data)
		{
			return ParsePacket(Encoding.ASCII.GetString(data));
		}

		public virtual bool ParsePacket(string hexStr)
		{
			if (hexStr.Length < MIN_PACKET_SIZE_IN_HEX)
				return false;

			DataPacketType type;
			switch (hexStr[0])
			{
				case '$':
					type = DataPacketType.REQUEST;
					break;
				case '!':
					type = DataPacketType.RESPONSE;
					break;
				default:
					return false;
			}
			if (hexStr[hexStr.Length - 1] != '\r')
				return false;

			ushort command;
			int frameLength;
			string payload;

			try
			{
				frameLength = Convert.ToUInt16(hexStr.Substring(1, 4), 16);
				// The declared length must equal the real text length, so truncated or padded
				// frames are rejected.
				if (frameLength != hexStr.Length)
					return false;
				command = Convert.ToUInt16(hexStr.Substring(5, 4), 16);
				// Never negative here, because the text has at least 12 characters and equals
				// frameLength.
				int payloadLength = frameLength - MIN_PACKET_SIZE_IN_HEX;
				if (payloadLength > 0)
					payload = hexStr.Substring(9, payloadLength);
				else
					payload = string.Empty;
				byte[] hexAsBytes = Encoding.ASCII.GetBytes(hexStr);
				byte checksum = Convert.ToByte(hexStr.Substring(9 + payloadLength, 2), 16);
				// The sum covers everything except the two checksum digits and the carriage
				// return.
				byte checkcalc = DataPacketHex.GetChecksum(hexAsBytes, 0, hexStr.Length - 3);
				if (checksum != checkcalc)
					return false;
			}
			catch (Exception e) when (e is FormatException || e is ArgumentException)
			{
				// Non-hex digits raise FormatException, and an out-of-range Substring raises
				// ArgumentOutOfRangeException, which is an ArgumentException.
				return false;
			}

			// Fields are assigned only after every check passes, so a rejected frame leaves the
			// previous contents unchanged.
			_type = type;
			_command = command;
			_payloadHex = payload;
			_payload = Encoding.ASCII.GetBytes(payload);
			_frameData = Encoding.ASCII.GetBytes(hexStr);

			_reader = new DataPacketHexReader(_payloadHex);

			return true;
		}

		public static byte GetChecksum(byte[] data, int startOffset, int length)
		{
			// Byte addition wraps modulo 256.
			byte checksum = 0;
			for (int i = startOffset; i < startOffset + length; i++)
				checksum += data[i];
			return checksum;
		}

		public override string ToString()
		{
            return Encoding.ASCII.GetString(_frameData);
		}
	}
}
