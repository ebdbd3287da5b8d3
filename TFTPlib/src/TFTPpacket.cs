using System;

namespace TFTPlib
{
	/// This is the base class for each TFTP packet type.
	/// 
	/// It holds the opcode common to every TFTP packet and provides
	/// access to it.
	public abstract class TFTPpacket
	{
		public enum TFTPpacketType
		{
			Unknown = 0,
			ReadRequest,
			WriteRequest,
			Data,
			Acknowledgement,
			Error
		}

		public const int opCodeLen = 2;
		public const int separatorLen = 1;
		public const byte separator = 0x00;
		public const char zeroChar = '0';

		protected byte[] _opCode;

		public TFTPpacket()
		{
			_opCode = new byte[ opCodeLen ];
		}

		/// <summary>
		/// Builds the opcode by joining the decimal text of the first two bytes, e.g. 0 and 3 give
		/// "03", which is 3 (Data). Any exception returns Unknown.
		/// </summary>
		public static TFTPpacketType getPacketType( byte[] data )
		{
			TFTPpacketType typeOfPacket = TFTPpacketType.Unknown;

			try
			{
				string strOpCode = data[0].ToString() + data[1];

				typeOfPacket =
					( TFTPpacketType ) Convert.ToInt32( strOpCode );
			}
			catch {}

			return typeOfPacket;
		}

		/// <summary>
		/// Stores each decimal digit of the value in its own byte, e.g. 1 becomes "01" and then
		/// bytes 0 and 1. This works only for values 0 to 99.
		/// </summary>
		public int opCode
		{
			set
			{
				string strOpCode = Convert.ToString( value );

				strOpCode = strOpCode.PadLeft( opCodeLen, zeroChar );

				_opCode[ 0 ] = Convert.ToByte( strOpCode[ 0 ] );
				_opCode[ 0 ] -= 0x30; // Remove ASCII offset

				_opCode[ 1 ] = Convert.ToByte( strOpCode[ 1 ] );
				_opCode[ 1 ] -= 0x30; // Remove ASCII offset
			}
			get
			{
				string strOpCode = _opCode[0] + _opCode[1].ToString();

				return Convert.ToUInt16( strOpCode );
			}
		}
	}
}
