using System;
using System.Text;

namespace TFTPlib
{
	public class TFTPpacketError : TFTPpacket
	{
		public enum errCodeType
		{
			NotDefined = 0,
			FileNotFound,
			AccessViolation,
			DiskFullOrAllocationExceeded,
			IllegalTFTPoperation,
			UnknownTransferID,
			FileAlreadyExists,
			NoSuchUser
		}

		public const int errCodeLen = 2;

		protected byte[] _errCode;
		protected byte[] _errMsg;
		
		/// <summary>
		/// The message is every byte after the 4-byte header; errMsg drops the zero byte that ends
		/// it.
		/// </summary>
		public TFTPpacketError( byte[] rawPacket, int rawPacketLen )
			: base()
		{
			int errMsgLen = rawPacketLen -
				opCodeLen -
				errCodeLen;

			// Determine the length of the error message that follows
			// the error code.
			int index = opCodeLen;

			_errCode = new byte[ errCodeLen ];
			_errMsg = new byte[ errMsgLen ];

			_errCode[ 0 ] = rawPacket[ index++ ];
			_errCode[ 1 ] = rawPacket[ index++ ];

			int errMsgIndex = 0;
			while( index < rawPacketLen )
				_errMsg[ errMsgIndex++ ] = rawPacket[ index++ ];
		}

		public int errCode
		{
			get
			{
				// Joins the decimal text of the two bytes, e.g. 0 and 1 give "01", which is 1
				// (FileNotFound).
				string strErrCode = _errCode[ 0 ].ToString() + _errCode[ 1 ].ToString();

				return Convert.ToUInt16( strErrCode );
			}
		}

		public string errMsg
		{
			get
			{
				return Encoding.UTF8.GetString( _errMsg ).TrimEnd( ( char ) separator );
			}
		}
	}
}
