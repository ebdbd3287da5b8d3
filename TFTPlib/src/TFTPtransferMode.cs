/*
 * Maps a transfer mode to the mode string placed in a request packet. Binary gives octet, Mail
 * gives mail, and Ascii or any other value gives netascii.
 */
namespace TFTPlib
{
	/// TFTP Supports three transfer modes
	public class TFTPtransferMode
	{
		public enum modeType
		{
			Ascii = 0,
			Binary,
			Mail
		}

		private modeType _mode;

		public TFTPtransferMode( modeType mode )
		{
			_mode = mode;
		}

		public string AsTFTPstring()
		{
			switch( mode )
			{
				case modeType.Binary:
					return "octet";

				case modeType.Mail:
					return "mail";

				default:
					return "netascii";

			}
		}

		public modeType mode
		{
			get
			{
				return _mode;
			}
		}
	}
}
