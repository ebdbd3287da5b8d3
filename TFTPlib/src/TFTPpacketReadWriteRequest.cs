/*
 * Builds a read or write request packet from the two opcode bytes, the file name, a zero byte, the
 * mode string and a final zero byte. rawPacket hands the finished bytes to TFTPclient, which sends
 * them.
 */
using System;

namespace TFTPlib
{
	// TFTP Supports both write and read operations.
	public class TFTPpacketReadWriteRequest : TFTPpacket
	{
		public enum transferDirection
		{
			/// <summary>
			/// The values reuse the TFTPpacketType numbers, 1 for read and 2 for write, so the cast
			/// in the constructor yields the opcode.
			/// </summary>
			read = (int) TFTPpacket.TFTPpacketType.ReadRequest,
			write = (int) TFTPpacket.TFTPpacketType.WriteRequest
		}

		private byte[] _rawPacket;

		public TFTPpacketReadWriteRequest( transferDirection direction,
			string fileName,
			TFTPtransferMode.modeType transferMode )
			: base()
		{
			TFTPtransferMode tftpTransferMode =
				new TFTPtransferMode( transferMode );

			// Determine overall size of request packet.
			int rawPacketLen = opCodeLen          +
				fileName.Length              +
				separatorLen                 +
				tftpTransferMode.AsTFTPstring().Length +
				separatorLen;

			// Fill the packet
			int index = 0;
			// For file data.bin in Binary mode the length is 2 + 8 + 1 + 5 + 1 = 17 bytes.
			_rawPacket = new byte[ rawPacketLen ];

			// The opCode setter splits the decimal digits into bytes, so read becomes 0,1.
			opCode = ( int ) direction;
			_rawPacket[ index++ ] = _opCode[ 0 ];
			_rawPacket[ index++ ] = _opCode[ 1 ];

			for( int a = 0 ; a < fileName.Length ; ++a )
				_rawPacket[ index++ ] = Convert.ToByte( fileName[ a ] );

			_rawPacket[ index++ ] = separator;

			string strTransferMode = tftpTransferMode.AsTFTPstring();
			for( int a = 0 ; a < strTransferMode.Length ; ++a )
				_rawPacket[ index++ ] = Convert.ToByte( strTransferMode[ a ] );
			
			_rawPacket[ index++ ] = separator;
		}

		public byte[] rawPacket
		{
			get
			{
				return _rawPacket;
			}
		}
	}
}
