/*
 * Reads the two block-number bytes that follow the opcode in a received packet and echoes them
 * back in a four-byte acknowledgement. blockNum decodes the same bytes for TFTPclient, which
 * compares it with the last block it wrote.
 */
using System;

namespace TFTPlib
{
	public class TFTPpacketAcknowledgement : TFTPpacket
	{
		public const int blockNumLen = 2;

		protected byte[] _blockNum;
		protected byte[] _ackPacket;

		public TFTPpacketAcknowledgement( byte[] rawPacket ) : base()
		{
			_blockNum = new byte[ blockNumLen ];
			_ackPacket = new byte[ 4 ];

			int index = opCodeLen;
			_blockNum[ 0 ] = rawPacket[ index++ ];
			_blockNum[ 1 ] = rawPacket[ index++ ];
		}

		public byte[] createAckPacket()
		{
			int index = 0;

			_ackPacket[ index++ ] = 0x00;
			// The second byte is the enum value 4, so the ack opcode bytes are 0,4. Each call
			// refills and returns the same array.
			_ackPacket[ index++ ] = Convert.ToByte(
				TFTPpacket.TFTPpacketType.Acknowledgement );
			_ackPacket[ index++ ] = _blockNum[ 0 ];
			_ackPacket[ index++ ] = _blockNum[ 1 ];

			return _ackPacket;
		}

		/// <summary>
		/// The two bytes are a 16-bit big-endian number, e.g. 1 and 0 give 256.
		/// </summary>
		public int blockNum
		{
			get
			{
				return ( _blockNum[ 0 ] << 8 ) | _blockNum[ 1 ];
			}
		}
	}
}
