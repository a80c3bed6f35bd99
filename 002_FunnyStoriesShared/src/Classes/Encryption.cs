/*
 * Compresses data with raw Deflate, then encrypts it with Rijndael under a key derived from a
 * shared secret and a salt, and reverses both steps. Encrypt writes one array made of a 4-byte IV
 * length, the IV and the ciphertext. Decrypt reads that layout back through ReadByteArray,
 * decrypts the rest and decompresses it. Both sides derive the key the same way from the stored
 * secret and salt, so only the IV has to travel with the data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace FunnyStories.Shared.Classes
{
    public class Encryption
    {
        /// <summary>
        /// Passed to Rfc2898DeriveBytes on every call, which throws if the salt is null or shorter
        /// than eight bytes. A bad salt therefore fails at the first Encrypt or Decrypt, not in the
        /// constructor.
        /// </summary>
        private byte[] salt;
        private string sharedSecret;

        public Encryption(string sharedSecret, byte[] salt)
        {
            this.sharedSecret = sharedSecret;
            this.salt = salt;
        }


        public byte[] Encrypt(string strData)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(strData);
            return Encrypt(data);
        }
        public byte[] Encrypt(byte[] data)
        {

            // Compress
            data = Compress(data);
            // Encrypt
            RijndaelManaged aes128 = new RijndaelManaged();

            // The same secret and salt always derive the same key bytes, which is what lets
            // Decrypt rebuild the key without it being stored in the output.
            var key = new Rfc2898DeriveBytes(sharedSecret, salt);

            // KeySize is in bits, so this takes KeySize / 8 bytes, for example 32 bytes for a
            // 256-bit key.
            aes128.Key = key.GetBytes(aes128.KeySize / 8);
            // Reading IV returns the random IV the algorithm generated, and the next lines store
            // it in the output so Decrypt can reuse it.
            var encryptor = aes128.CreateEncryptor(aes128.Key, aes128.IV);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                // BitConverter writes the length in machine byte order, followed by the IV. With a
                // 16-byte IV the ciphertext starts at offset 4 + 16 = 20.
                msEncrypt.Write(BitConverter.GetBytes(aes128.IV.Length), 0, sizeof(int));
                msEncrypt.Write(aes128.IV, 0, aes128.IV.Length);
                // Disposing the CryptoStream writes the final padded block, so ToArray must run
                // after this block ends. MemoryStream.ToArray still works after the stream is
                // closed.
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    csEncrypt.Write(data, 0, data.Length);

                }

                encryptor.Dispose();
                key.Dispose();
                aes128.Dispose();
                return msEncrypt.ToArray();

            }

        }

        public string DecryptToString(byte[] data)
        {
            byte[] decrypted = Decrypt(data);
            return System.Text.Encoding.UTF8.GetString(decrypted, 0, decrypted.Length);

        }

        public byte[] Decrypt(byte[] data)
        {

            using (RijndaelManaged aes128 = new RijndaelManaged())
            {
                var key = new Rfc2898DeriveBytes(sharedSecret, salt);

                aes128.Key = key.GetBytes(aes128.KeySize / 8);
                key.Dispose();
                using (MemoryStream msDecrypted = new MemoryStream())
                {
                    using (MemoryStream msEncrypted = new MemoryStream(data))
                    {
                        // Consumes the length prefix and the IV, which leaves msEncrypted at the
                        // first ciphertext byte for the CryptoStream.
                        aes128.IV = ReadByteArray(msEncrypted);
                        ICryptoTransform decryptor = aes128.CreateDecryptor(aes128.Key, aes128.IV);
                        using (CryptoStream csDecrypt = new CryptoStream(msEncrypted, decryptor,
                                  CryptoStreamMode.Read))
                        {
                            byte[] buffer = new byte[1024];
                            int read = 0;
                            // Reads in 1024-byte chunks until Read returns 0.
                            do
                            {
                                read = csDecrypt.Read(buffer, 0, buffer.Length);
                                msDecrypted.Write(buffer, 0, read);
                            } while (read > 0);
                        }
                        decryptor.Dispose();
                        // Decompression runs on the whole decrypted buffer, undoing Encrypt's
                        // compress-then-encrypt order.
                        return Decompress(msDecrypted.ToArray());
                    }

                }

            }
        }
        /// <summary>
        /// Reads a 4-byte length and then that many bytes. It throws SystemException when the
        /// prefix is cut short, is negative, exceeds what remains in a seekable stream, or when
        /// fewer bytes arrive.
        /// </summary>
        private static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            int length = BitConverter.ToInt32(rawLength, 0);
            if (length < 0 || (s.CanSeek && length > s.Length - s.Position))
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[length];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }

        public static byte[] Compress(byte[] data)
        {
            var compressedStream = new MemoryStream();
            // The DeflateStream must be disposed before ToArray so its last block is flushed into
            // compressedStream. The output is raw Deflate with no gzip or zlib header, which is
            // the form Decompress expects.
            using (var zipStream = new DeflateStream(compressedStream, CompressionLevel.Optimal))
            {
                zipStream.Write(data, 0, data.Length);
            }
            return compressedStream.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            using (var compressedStream = new MemoryStream(data))
            using (var resultStream = new MemoryStream())
            using (var zipStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
            {
                zipStream.CopyTo(resultStream);
                return resultStream.ToArray();
            }
        }
    }
}
