/*
 * Decrypts a file that begins with the 8-byte marker "Salted__" and an 8-byte salt, using AES with
 * a key and IV derived from a password and that salt. The constructor opens the input, reads those
 * 16 header bytes and derives the key and IV, which leaves the stream positioned at the
 * ciphertext. decrypt then reads the rest through a CryptoStream, writes the plaintext to the
 * output path and closes the input, so it can run only once per instance. The key and iv
 * properties expose the derived values, and bytesToHexString formats such bytes as hex.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;


namespace AESlib
{
    public class AESprovider
    {
        /// <summary>
        /// 32 key bytes plus 16 IV bytes are exactly the 48 bytes filled by three 16-byte MD5
        /// digests.
        /// </summary>
        private const int _HASH_LEN = 16;
        private const int _KEY_LEN = 32;
        private const int _IV_LEN = 16;
        private const int _NUM_ITERATIONS = 3;
        private const int _SALT_SIZE = 8;
        private const string _SALT_INDICATOR = "Salted__";
        private FileStream _inFileStream, _outFileStream;
        private byte[] _keyIvData, _key, _iv, _passwordAndSalt, _passwordBytes, _saltIndicator, _saltValue;
        private string _inPathFile, _outPathFile;

        public AESprovider(string inPathFile, string outPathFile, string passwordText)
        {
            _passwordBytes = Encoding.UTF8.GetBytes(passwordText);
            _inPathFile = inPathFile;
            _outPathFile = outPathFile;
            _inFileStream = File.OpenRead(inPathFile);
            _saltIndicator = new byte[_SALT_SIZE];
            // Reading the header here moves the stream to byte 8, and the salt read moves it to
            // byte 16, so decrypt starts at the ciphertext.
            _inFileStream.Read(_saltIndicator, 0, _SALT_SIZE);

            if (Encoding.UTF8.GetString(_saltIndicator) == _SALT_INDICATOR)
            {
                _saltValue = new byte[_SALT_SIZE];
                _inFileStream.Read(_saltValue, 0, _SALT_SIZE);
            }
            else
            {
                // The input is closed before throwing, because the instance cannot be used without
                // a salt.
                _inFileStream.Close();
                throw new Exception(inPathFile + " is not a SALTED input file!");
            }
            passwordDeriveBytes();
        }

        //Decrypts input file and writes decrypted output to file.
        public void decrypt()
        {
            int bytesLen = (int) _inFileStream.Length;
            int position = 0;
            int bytesRead;
            // The buffer is the full input length, header included, which is enough because the
            // padded ciphertext is never shorter than the plaintext it yields.
            byte[] bytes = new byte[bytesLen];
            RijndaelManaged rij = null;
            ICryptoTransform decryptor = null;
            CryptoStream cryptoStream = null;
            Exception exception = null;
            
            try
            {
                // RijndaelManaged defaults to a 16-byte block, CBC mode and PKCS7 padding, and the
                // 32-byte key selects AES-256.
                rij = new RijndaelManaged();
                decryptor = rij.CreateDecryptor(_key, _iv);
                cryptoStream = new CryptoStream(_inFileStream, decryptor, CryptoStreamMode.Read);
                // Reads until the CryptoStream returns 0, so position ends as the plaintext length
                // with the padding removed, and only that many bytes are written.
                while ((bytesRead = cryptoStream.Read(bytes, position, bytesLen - position)) > 0)
                {
                    position += bytesRead;
                }
            }
            catch(Exception)
            {
                // Any failure, such as bad padding from a wrong password, becomes this message,
                // and no output file is created.
                exception = new Exception("Decryption failed!");
            }
            finally
            {
                cryptoStream.Clear();
                cryptoStream = null;
                decryptor.Dispose();
                decryptor = null;
                rij.Clear();
                rij = null;
            }

            if (exception == null)
            {
                try
                {
                    _outFileStream = File.Open(_outPathFile, FileMode.Create);
                    _outFileStream.Write(bytes, 0, position);
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally //Close opened file streams
                {
                    if (_outFileStream != null)
                    {
                        _outFileStream.Close();
                    }
                    if (exception != null) 
                    {
                        // A partly written output is removed before the error is rethrown below.
                        File.Delete(_outPathFile); //Delete (corupted) output file, if file could not be written
                    } 
                }
            }
            bytes = null;
            _inFileStream.Close();

            if (exception != null) 
            {
                throw exception;
            }
        }

        /// <summary>
        /// With P = password+salt, the three digests are D1 = MD5(P), D2 = MD5(D1+P) and D3 =
        /// MD5(D2+P).
        /// </summary>
        private void passwordDeriveBytes()
        {       
            _keyIvData = new byte[_KEY_LEN + _IV_LEN];
            _passwordAndSalt = new byte[_passwordBytes.Length + _saltValue.Length];
            Array.Copy(_passwordBytes, _passwordAndSalt, _passwordBytes.Length);
            Array.Copy(_saltValue, 0, _passwordAndSalt, _passwordBytes.Length, _saltValue.Length);

            MD5 md5 = new MD5CryptoServiceProvider();

            byte[] hash = _passwordAndSalt;
            byte[] hashAndSaltAndPwd = new byte[_HASH_LEN + _passwordAndSalt.Length];
            for (int i = 0; i < _NUM_ITERATIONS; i++)
            {
                if (i > 0)
                {
                    // hash is a 16-byte digest here, so the buffer fits exactly; a 5-byte password
                    // gives 16+5+8 = 29 bytes.
                    Array.Copy(hash, hashAndSaltAndPwd, hash.Length);
                    Array.Copy(_passwordAndSalt, 0, hashAndSaltAndPwd, hash.Length, _passwordAndSalt.Length);
                    hash = hashAndSaltAndPwd;
                }
                hash = md5.ComputeHash(hash);
                // Digests land at offsets 0, 16 and 32 of _keyIvData.
                Array.Copy(hash, 0, _keyIvData, i * _HASH_LEN, hash.Length);
            }

            _key = new byte[_KEY_LEN];
            // The key is D1+D2 and the IV is D3.
            Array.Copy(_keyIvData, _key, _KEY_LEN);
            _iv = new byte[_IV_LEN];
            Array.Copy(_keyIvData, _KEY_LEN, _iv, 0, _IV_LEN);
        }

        public byte[] key
        {
            get { return _key; }
        }

        public byte[] iv
        {
            get { return _iv; }
        }

        public string bytesToHexString(byte[] bytes)
        {
            return bytesToHexString(bytes, bytes.Length);
        }

        /// <summary>
        /// Writes the first length bytes as two uppercase hex digits each, so 0x0A becomes "0A".
        /// </summary>
        public string bytesToHexString(byte[] bytes, int length)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < length; i++)
            {
                sb.Append(bytes[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
