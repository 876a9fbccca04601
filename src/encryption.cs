using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace framework_library
{
    /// <summary>
    /// Encrypts strings with TripleDES after gzip compression and returns Base64. Both directions
    /// depend on the key passed to the constructor.
    /// </summary>
    public class encryption
    {
        private TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();

        public encryption(string key)
        {
            // SHA-1 gives 20 bytes and the default TripleDES key is 24 bytes, so the key is the
            // hash followed by 4 zero bytes.
            TripleDes.Key = TruncateHash(key, TripleDes.KeySize / 8);
            // The IV comes from a fixed input and is not stored with the ciphertext. Only an
            // instance that derives it the same way can decrypt.
            TripleDes.IV = TruncateHash("", TripleDes.BlockSize / 8);
        }

        /// <summary>
        /// Encrypts string value
        /// </summary>
        /// <param name="textValue"></param>
        /// <returns></returns>
        public string encryptValue(string textValue)
        {
            return EncryptData(textValue);
        }

        /// <summary>
        /// Decrypts a string
        /// </summary>
        /// <param name="encryptedValue"></param>
        /// <returns></returns>
        public string decryptData(string encryptedValue)
        {
            return DecryptData(encryptedValue);
        }

        /// <summary>
        /// Decrypts URL string
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string DecodeUrlString(string url)
        {
            // Unescapes until the string stops changing, so "%2541" becomes "%41" and then "A".
            string newUrl;
            while ((newUrl = Uri.UnescapeDataString(url)) != url)
                url = newUrl;
            return newUrl;
        }

        /// <summary>
        /// Encrypt Data
        /// </summary>
        /// <param name="plaintext"></param>
        /// <returns></returns>
        private string EncryptData(string plaintext)
        {
            // Convert the plaintext string to a byte array.
            byte[] plaintextBytes = Zip(plaintext);

            // Create the stream.
            MemoryStream ms = new MemoryStream();

            // Create the encoder to write to the stream.
            using (ICryptoTransform encryptor = TripleDes.CreateEncryptor())
            using (CryptoStream encStream = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                // send the data through the stream to get encrypted.
                encStream.Write(plaintextBytes, 0, plaintextBytes.Length);
                // Disposing the CryptoStream also closes ms. ToArray below still works on a closed
                // MemoryStream.
                encStream.FlushFinalBlock();
            }



            // Convent the encrypted stream to a printable string
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>
        /// Decrypt Data
        /// </summary>
        /// <param name="encryptedtext"></param>
        /// <returns></returns>
        private string DecryptData(string encryptedtext)
        {
            // Convert the encrypted text string to a byte array
            byte[] encryptedBytes = Convert.FromBase64String(encryptedtext);

            // Create the stream
            MemoryStream ms = new MemoryStream();

            // Create the decoder to write to the stream
            using (ICryptoTransform decryptor = TripleDes.CreateDecryptor())
            using (CryptoStream decStream = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
            {
                // Send the data through the stream to get decrypted
                decStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                // A wrong key or altered ciphertext usually fails here with a
                // CryptographicException on the padding.
                decStream.FlushFinalBlock();
            }

            // Convert the decrypted stream to a printable string
            return Unzip(ms.ToArray());
        }

        /// <summary>
        /// Truncate Hash
        /// </summary>
        /// <param name="key"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        private byte[] TruncateHash(string key, int length)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();

            // Hash the key
            byte[] keyBytes = Encoding.Unicode.GetBytes(key);
            // The key text is hashed as UTF-16 bytes. Changing the encoding would change the key
            // and make existing ciphertext unreadable.
            byte[] hash = sha1.ComputeHash(keyBytes);

            // Truncate or pad the hash
            Array.Resize(ref hash, length);
            return hash;
        }

        /// <summary>
        /// Copy streams
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dest"></param>
        private static void CopyTo(Stream src, Stream dest)
        {
            // A Read returning 0 marks the end of the stream. Short reads are handled by writing
            // only cnt bytes.
            byte[] bytes = new byte[4096];

            int cnt;

            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        /// <summary>
        /// Zip the string using GZip
        /// This is to shorten the encrypted string therefore making it more suitable for use in a URL
        /// As the encryption generates URL-unsafe characters
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private static byte[] Zip(string str)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(str);

            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    CopyTo(msi, gs);
                }

                // This is read only after the GZipStream is disposed, because disposal writes the
                // final gzip block and footer.
                return mso.ToArray();
            }
        }

        /// <summary>
        /// Unzip the string using GZip
        /// Reverses the Zip() method
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private static string Unzip(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    CopyTo(gs, mso);
                }

                // UTF-8 here matches the encoding used in Zip.
                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

    }
}
