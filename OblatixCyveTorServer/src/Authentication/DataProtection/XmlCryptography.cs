/*
 * Static AES helper that converts an XElement to encrypted bytes and back. The key and IV are held
 * as delegates set by Init and InitIv, and both must run before either Encrypt or Decrypt, which
 * otherwise throw InvalidOperationException. Encryption saves the element through a CryptoStream
 * into memory. Decryption writes the cipher bytes through a decrypting CryptoStream into memory,
 * then parses the plain XML from the start of that buffer. The same key and IV are used for every
 * call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Oblatix.CyveTor.Server.Authentication.DataProtection
{
    internal static class XmlCryptography
    {
        private static Func<byte[]> _getInitializationVector;
        private static Func<byte[]> _getKey;


        internal static void Init(byte[] key)
        {
            _getKey = () => key;
        }


        internal static void InitIv(byte[] iv)
        {
            _getInitializationVector = () => iv;
        }


        public static byte[] Encrypt(XElement element)
        {
            if (_getKey == null || _getInitializationVector == null)
            {
                throw new InvalidOperationException("XmlCryptography is not initialized");
            }
            using (var algorithm = Aes.Create())
            {
                // AES accepts a 16, 24 or 32 byte key and a 16 byte IV; other lengths make this
                // call throw.
                using (var encryptor = algorithm.CreateEncryptor(_getKey(), _getInitializationVector()))
                using (var memoryStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                {
                    element.Save(cryptoStream);
                    // Writes the last padded block; without it the output would be cut short and
                    // fail to decrypt.
                    cryptoStream.FlushFinalBlock();
                    memoryStream.Position = 0;
                    return memoryStream.ToArray();
                }
            }
        }


        public static XElement Decrypt(byte[] bytes)
        {
            if (_getKey == null || _getInitializationVector == null)
            {
                throw new InvalidOperationException("XmlCryptography is not initialized");
            }
            using (var algorithm = Aes.Create())
            {
                using (var decryptor = algorithm.CreateDecryptor(_getKey(), _getInitializationVector()))
                {
                    using (var memoryStream = new MemoryStream())
                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(bytes);
                        // Removes the padding. A wrong key or damaged bytes usually surface here
                        // as a CryptographicException.
                        cryptoStream.FlushFinalBlock();
                        // Rewinds past the written plain text so XElement.Load reads from the
                        // first byte.
                        memoryStream.Position = 0;
                        return XElement.Load(memoryStream);
                    }
                }
            }
        }
    }
}
