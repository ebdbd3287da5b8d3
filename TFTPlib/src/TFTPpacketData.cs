/*
 * Splits a received data packet into its block number, which the base class parses, and the
 * payload that follows the four header bytes.
 */
using System;

namespace TFTPlib
{
	public class TFTPpacketData : TFTPpacketAcknowledgement
	{
		public const int maxDataLen = 0x200;

		public const int totalLen = 516;

		protected byte[] _data;

		public TFTPpacketData( byte[] rawPacket, int rawPacketLen )
			: base( rawPacket )
		{
			// Determine length of data that trails TFTP header
			int index = opCodeLen + blockNumLen;
			// A full 516-byte packet leaves 512 bytes, matching maxDataLen. A 4-byte packet gives
			// an empty array, which the client treats as the final block.
			int dataSize = rawPacketLen -
				opCodeLen -
				blockNumLen;

			_data = new byte[ dataSize ];

			int dataIndex = 0;
			while( index < rawPacketLen )
				_data[ dataIndex++ ] = rawPacket[ index++ ];
		}

		public byte[] dataBytes
		{
			get
			{
				return _data;
			}
		}

		public string dataString
		{
			get
			{
				return BitConverter.ToString(_data,0);
			}
		}
	}
}
