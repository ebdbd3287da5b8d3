using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace TFTPlib
{
	/// A TFTP client.
	public class TFTPclient
	{
		// Result of processing a received packet
		public enum TFTPgetResult
		{
			Ignore = 0, // Ignore the packet (We got a repeated block)
			Fail = 1,	// In error state, but ignore this packet.
			More = 2,	// Got a packet.  More to come
			Done = 3	// Done
		}

		// Windows Socket API Error Codes
		public enum WinSockErrorCodes
		{
			WSAEINTR			= 10004,
			WSAEACCES			= 10013,
			WSAEFAULT			= 10014,
			WSAEINVAL			= 10022,
			WSAEMFILE			= 10024,
			WSAEWOULDBLOCK		= 10035,
			WSAEINPROGRESS		= 10036,
			WSAEALREADY			= 10037,
			WSAENOTSOCK			= 10038,
			WSAEDESTADDRREQ		= 10039,
			WSAEMSGSIZE			= 10040,
			WSAEPROTOTYPE		= 10041,
			WSAENOPROTOOPT		= 10042,
			WSAEPROTONOSUPPORT	= 10043,
			WSAESOCKTNOSUPPORT	= 10044,
			WSAEOPNOTSUPP		= 10045,
			WSAEPFNOSUPPORT		= 10046,
			WSAEAFNOSUPPORT		= 10047,
			WSAEADDRINUSE		= 10048,
			WSAEADDRNOTAVAIL	= 10049,
			WSAENETDOWN			= 10050,
			WSAENETUNREACH		= 10051,
			WSAENETRESET		= 10052,
			WSAECONNABORTED		= 10053,
			WSAECONNRESET		= 10054,
			WSAENOBUFS			= 10055,
			WSAEISCONN			= 10056,
			WSAENOTCONN			= 10057,
			WSAESHUTDOWN		= 10058,
			WSAETIMEDOUT		= 10060,
			WSAECONNREFUSED		= 10061,
			WSAEHOSTDOWN		= 10064,
			WSAEHOSTUNREACH		= 10065,
			WSAEPROCLIM			= 10067,
			WSASYSNOTREADY		= 10091,
			WSAVERNOTSUPPORTED	= 10092,
			WSANOTINITIALIZED	= 10093,
			WSAEDISCON			= 10101,
			WSATYPE_NOT_FOUND	= 10109,
			WSAHOST_NOT_FOUND	= 11001,
			WSATRY_AGAIN		= 11002,
			WSANO_RECOVERY		= 11003,
			WSANO_DATA			= 11004
		}

		public enum SocketErrorCodes
		{
			InterruptedFunctionCall = 10004,
			PermissionDenied = 10013,
			BadAddress = 10014,
			InvalidArgument = 10022,
			TooManyOpenFiles = 10024,
			ResourceTemporarilyUnavailable = 10035,
			OperationNowInProgress = 10036,
			OperationAlreadyInProgress = 10037,
			SocketOperationOnNonSocket = 10038,
			DestinationAddressRequired = 10039,
			MessgeTooLong = 10040,
			WrongProtocolType = 10041,
			BadProtocolOption = 10042,
			ProtocolNotSupported = 10043,
			SocketTypeNotSupported = 10044,
			OperationNotSupported = 10045,
			ProtocolFamilyNotSupported = 10046,
			AddressFamilyNotSupported = 10047,
			AddressInUse = 10048,
			AddressNotAvailable = 10049,
			NetworkIsDown = 10050,
			NetworkIsUnreachable = 10051,
			NetworkReset = 10052,
			ConnectionAborted = 10053,
			ConnectionResetByPeer = 10054,
			NoBufferSpaceAvailable = 10055,
			AlreadyConnected = 10056,
			NotConnected = 10057,
			CannotSendAfterShutdown = 10058,
			ConnectionTimedOut = 10060,
			ConnectionRefused = 10061,
			HostIsDown = 10064,
			HostUnreachable = 10065,
			TooManyProcesses = 10067,
			NetworkSubsystemIsUnavailable = 10091,
			UnsupportedVersion = 10092,
			NotInitialized = 10093,
			ShutdownInProgress = 10101,
			ClassTypeNotFound = 10109,
			HostNotFound = 11001,
			HostNotFoundTryAgain = 11002,
			NonRecoverableError = 11003,
			NoDataOfRequestedType = 11004,
		}

		private TFTPtransferMode.modeType _transferMode;

		private string _localFile;
		private string _remoteFile;
		private string _remoteHost;
		private byte[] _rawPacket;
		private int _udpPort;
		private int _bytesTransmitted;
		private int _lastBlockNum;  // Tracks last block #

		private TFTPpacket _lastTFTPpacket;
		private TFTPpacket.TFTPpacketType _lastPacketType;
		private IPHostEntry _ipHostEntry;
		private IPEndPoint _ipEndPoint;
		private Socket _socket;

		// Specify arg delegate
		public delegate void TFTPtransferBytesEventHandler(
			object sender,
			TFTPtransmitEventArgs e );
		public event TFTPtransferBytesEventHandler TFTPtransferBytesEvent;

		public TFTPclient()
		{
			_remoteHost = null;
			_transferMode = TFTPtransferMode.modeType.Ascii;
			_udpPort = 0;
			_bytesTransmitted = 0;
			_lastBlockNum = 0;
			_lastPacketType = TFTPpacket.TFTPpacketType.Unknown;
			_lastTFTPpacket = null;
			_ipHostEntry = null;
			_ipEndPoint = null;
			_socket = null;
			// The receive buffer holds exactly one full-size data packet of 516 bytes.
			_rawPacket = new byte[ TFTPpacketData.totalLen ];
		}

		public void connect( string remoteHost,
			TFTPtransferMode.modeType transferMode,
			int udpPort,
			int socketTimeoutSecs )
		{
			_remoteHost = remoteHost;
			_transferMode = transferMode;
			_udpPort = udpPort;

			try
			{
				_ipHostEntry = Dns.Resolve( remoteHost );
			}
			catch( Exception ex )
			{
				throw new Exception(
					"Unable to resolve host: " + remoteHost, ex );
			}

			// Only the first resolved address is used.
			_ipEndPoint = new IPEndPoint( _ipHostEntry.AddressList[ 0 ],
				_udpPort );

			// Create the UDP socket.
			_socket = new Socket( _ipEndPoint.Address.AddressFamily,
				SocketType.Dgram,
				ProtocolType.Udp );

			// The socket is not connected here: the server answers from a transfer port of its own,
			// and appendPacket connects to the source of its first reply.

			// Set timeout on socket connection.
			_socket.SetSocketOption( SocketOptionLevel.Socket,
				SocketOptionName.ReceiveTimeout,
				socketTimeoutSecs * 1000 );

			_socket.SetSocketOption( SocketOptionLevel.Socket,
				SocketOptionName.SendTimeout,
				socketTimeoutSecs * 1000 );
		}

		/// <summary>
		/// Resets the per-transfer state so the same instance can connect and download again.
		/// </summary>
		public void close()
		{
			if( _socket != null )
			{
				_socket.Close();
				_socket = null;
			}

			_ipEndPoint = null;
			_ipHostEntry = null;
			_lastBlockNum = 0;
			_lastPacketType = TFTPpacket.TFTPpacketType.Unknown;
			_lastTFTPpacket = null;
			_bytesTransmitted = 0;
		}

		/// <summary>
		/// Downloads into localFile + ".tmp" and replaces localFile only when no exception was
		/// raised, so a failed transfer leaves any existing local file untouched.
		/// </summary>
		public void getFile( string remoteFile, string localFile )
		{
			// Does this overwrite an existing file?  If so, save the
			// overwritten file until we know the transfer succeeds.  In this
			// way, we can delete the new file and restore the old file if
			// the transfer fails.
			string tmpFilename = localFile + ".tmp";

			_localFile = localFile;
			_remoteFile = remoteFile;

			TFTPtransmitEventArgs e = new TFTPtransmitEventArgs();
			FileStream wtr = null;
			BinaryWriter br = null;
			bool problem = false;

			try
			{
				sendTFTPreadRequest();

				// The temp file is created only after the read request has been sent, so a failure
				// to send leaves no temp file behind.
				wtr = new FileStream( tmpFilename, FileMode.Create );

				br = new BinaryWriter( wtr );

				// Answer any Ack's until we are finished.
				TFTPgetResult status;
				do
				{
					status = appendPacket( ref br, ref e );
				}
				// Ignore is a repeated block that was re-acknowledged, so the loop keeps waiting.
				// Done covers both the final short data block and a server error packet.
				while( status == TFTPgetResult.More ||
					status == TFTPgetResult.Ignore );
			
				// A Done result can come from an error packet, so the last packet type decides
				// whether the download actually succeeded. Fail comes from any other packet type.
				if( _lastPacketType == TFTPpacket.TFTPpacketType.Error )
				{
					TFTPpacketError tftpPacket =
						( TFTPpacketError ) _lastTFTPpacket;

					throw new Exception(
						"TFTP Server Error #" +
						tftpPacket.errCode + ": " + tftpPacket.errMsg );
				}
				else if( status == TFTPgetResult.Fail )
				{
					throw new Exception(
						"Unknown TFTP error at block #: " +
						_lastBlockNum );
				}
			}
			catch( SocketException sockEx )
			{
				problem = true;

				// Check to see if this is because file not found.
				SocketErrorCodes sockErrCode =
					( SocketErrorCodes ) sockEx.SocketErrorCode;

				string msg = "Socket Error #" +
					( int ) sockEx.SocketErrorCode +
					" (" + sockErrCode.ToString() + ")";

				throw new Exception( msg, sockEx );
			}
			catch( Exception ex )
			{
				problem = true;

				throw ex;
			}
			finally
			{
				if( br != null )
					br.Close();
				if( wtr != null )
					wtr.Close();

				// Runs on success and on failure. The streams are closed first because the temp
				// file cannot be deleted or moved while it is still open.
				if( problem )
					File.Delete( tmpFilename );
				else
				{
					// Deletes the old file first because File.Move does not overwrite an existing
					// target.
					File.Delete( _localFile );
					File.Move( tmpFilename, _localFile );
				}
			}
		}

		/// <summary>
		/// Receives one datagram and handles it. Only Data and Error packets change the result; any
		/// other type returns Fail.
		/// </summary>
		private TFTPgetResult appendPacket( ref BinaryWriter responseWriter,
			ref TFTPtransmitEventArgs e )
		{
			TFTPgetResult result = TFTPgetResult.Fail;

			// Peeking first gives the length of the waiting datagram without taking it from the
			// queue. The second Receive then reads exactly that many bytes into the shared buffer.
			EndPoint remoteEndPoint = new IPEndPoint( _ipEndPoint.Address, 0 );
			int rawPacketLen = _socket.ReceiveFrom( _rawPacket,
				SocketFlags.Peek, ref remoteEndPoint );

			_socket.Receive( _rawPacket,
				0, rawPacketLen, 0 );

			// The first reply comes from the server's transfer port: connecting to it sends the acks
			// there and makes the kernel drop datagrams from any other sender.
			if( !_socket.Connected )
				_socket.Connect( remoteEndPoint );

			_lastPacketType = TFTPpacket.getPacketType( _rawPacket );

			switch( _lastPacketType )
			{
				case TFTPpacket.TFTPpacketType.Data:
				{
					_lastTFTPpacket = new TFTPpacketData(
						_rawPacket,
						rawPacketLen );

					TFTPpacketData tftpPacket =
						( TFTPpacketData ) _lastTFTPpacket;

					// Acknowledge all Data packets.
					sendTFTPack( tftpPacket );

					// Guard against processing a repeat block.  If this system
					// dies while sending Ack, the server may timeout and resend
					// last message.
					if( tftpPacket.blockNum == _lastBlockNum )
					{
						result = TFTPgetResult.Ignore;
						break;
					}

					// Append the payload to our file.
					if( tftpPacket.dataBytes.Length > 0 )
					{
						responseWriter.Write(
							tftpPacket.dataBytes );
						_bytesTransmitted+=tftpPacket.dataBytes.Length;
					}

					// If this packet is < max data size, then this is the last packet
					_lastBlockNum = tftpPacket.blockNum;
					// A full packet is 516 bytes: a 4-byte header plus 512 data bytes. A shorter
					// packet ends the transfer, even one with no data, e.g. 4 bytes when the file
					// size is a multiple of 512.
					result = ( rawPacketLen < TFTPpacketData.totalLen ) ?
						TFTPgetResult.Done : TFTPgetResult.More;

					// Let anyone know how much we have sent.
					e.setArgs( tftpPacket.blockNum,
						tftpPacket.dataBytes.Length,
						_bytesTransmitted );
					// Raised once per new block, never for a repeated block.
					onTFTPtransferBytesEvent( e );

					break;
				}

				case TFTPpacket.TFTPpacketType.Error:
				{
					_lastTFTPpacket = new TFTPpacketError(
						_rawPacket,
						rawPacketLen );
					
					result = TFTPgetResult.Done;

					break;
				}
			}

			return result;
		}

		private void sendTFTPreadRequest()
		{
			TFTPpacketReadWriteRequest tftpPacket =
				new TFTPpacketReadWriteRequest(
					TFTPpacketReadWriteRequest.transferDirection.read,
					_remoteFile,
					_transferMode );

			byte[] rawOutputData = tftpPacket.rawPacket;

			_socket.SendTo( rawOutputData,
				rawOutputData.Length,
				0, _ipEndPoint );
		}

		private void sendTFTPack( TFTPpacketData dataPacket )
		{
			byte[] rawAckPacket = dataPacket.createAckPacket();

			_socket.Send( rawAckPacket,
				rawAckPacket.Length,
				0 );
		}

		public int bytesTransmitted
		{
			get
			{
				return _bytesTransmitted;
			}
		}

		protected virtual void onTFTPtransferBytesEvent(
			TFTPtransmitEventArgs e )
		{
			if( TFTPtransferBytesEvent != null )
				TFTPtransferBytesEvent( this, e );
		}
	}
}
