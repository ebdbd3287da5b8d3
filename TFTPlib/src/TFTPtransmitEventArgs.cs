/*
 * Carries progress for one received block. TFTPclient reuses a single instance and calls setArgs
 * before each event, so a handler that keeps the object sees later values overwrite earlier ones.
 */
using System;

namespace TFTPlib
{
	// TFTPtransmitEventArgs
	// This class holds the progress of a TFTP transfer.
	public class TFTPtransmitEventArgs : System.EventArgs
	{
		private int _blockNum;
		private int _bytesInBlock;
		/// <summary>
		/// Copies the client's running count, which only its constructor and close reset. Downloads
		/// made without a close in between keep adding to it.
		/// </summary>
		private int _totalBytesTransmitted;

		public TFTPtransmitEventArgs()
		{
		}

		public TFTPtransmitEventArgs( int blockNum,
			int bytesInBlock,
			int totalBytesTransmitted )
		{
			setArgs( blockNum, bytesInBlock, totalBytesTransmitted );
		}

		public void setArgs( int blockNum,
			int bytesInBlock,
			int totalBytesTransmitted )
		{
			_blockNum = blockNum;
			_bytesInBlock = bytesInBlock;
			_totalBytesTransmitted = totalBytesTransmitted;
		}

		public int BlockNum
		{
			get
			{
				return _blockNum;
			}
		}

		public int BytesInBlock
		{
			get
			{
				return _bytesInBlock;
			}
		}

		public int TotalBytesTransmitted
		{
			get
			{
				return _totalBytesTransmitted;
			}
		}
	}
}
