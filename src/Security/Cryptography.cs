/*
 * Provides password-based AES encryption for strings and byte arrays as extension methods. Both
 * forms derive a 32-byte key and a 16-byte IV with PBKDF2 from the password and a constant salt,
 * so the same password reproduces them for decryption. Both use zero padding. Strings may be
 * deflated first and come back as a one-character marker plus Base64. Byte arrays are padded to
 * multiples of 256 bytes and prefixed with their original length. Exceptions inside the try blocks
 * yield null.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace Pegasus.Scheduler.Security
{
    internal static class Cryptography
    {
        /// <summary>
        /// Strings of at least this many characters are compressed before encryption; a
        /// 999-character string gets the uncompressed marker, a 1000-character one the compressed
        /// marker.
        /// </summary>
        private const int CompressionThreshold = 1000;

        /// <summary>
        /// The first character of every encrypted string records which path was taken, and Decrypt
        /// reads only that character to choose.
        /// </summary>
        private const string CompressedDataPrefix = "¬";
        private const string NonCompressedDataPrefix = "#";

        public static string Encrypt(this string data, string password)
        {
            return Crypt(data, password, true);
        }

        public static string Decrypt(this string data, string password)
        {
            return Crypt(data, password, false);
        }

        private static string Crypt(string source, string password, bool encrypt)
        {
            byte[] salt = Encoding.ASCII.GetBytes("SALT-PLACEHOLDER");

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt);
            // Wrapping the password in '*' gives the IV a different derivation input from the key,
            // while it stays reproducible from the password alone.
            Rfc2898DeriveBytes iv = new Rfc2898DeriveBytes("*" + password + "*", salt);

            try
            {
                if (encrypt)
                {
                    RijndaelManaged aes = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = iv.GetBytes(16) };

                    using (aes)
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream cryptStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                var compress = source.Length >= CompressionThreshold;

                                byte[] sourceBytes = compress ? source.ToCompressedByteArray() : Encoding.UTF8.GetBytes(source);

                                cryptStream.Write(sourceBytes, 0, sourceBytes.Length);
                                cryptStream.FlushFinalBlock();

                                // GetBuffer can be longer than the written data, so only
                                // memStream.Length bytes are encoded.
                                return (compress ? CompressedDataPrefix : NonCompressedDataPrefix) + Convert.ToBase64String(memStream.GetBuffer(), 0, (int)memStream.Length);
                            }
                        }
                    }
                }
                else
                {
                    RijndaelManaged aes2 = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = iv.GetBytes(16) };

                    using (aes2)
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream cryptStream = new CryptoStream(memStream, aes2.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                bool compressed = source.StartsWith(CompressedDataPrefix);

                                // Substring(1) drops the marker. A body that is not valid Base64
                                // throws FormatException, and the catch turns it into null.
                                byte[] destBytes = Convert.FromBase64String(source.Substring(1));

                                cryptStream.Write(destBytes, 0, destBytes.Length);
                                cryptStream.Flush();

                                // Removing every NUL character discards the zero padding of the
                                // final block; any NUL characters in the original text are removed
                                // as well.
                                return compressed ? memStream.ToArray().ToUncompressedString().Replace("\0", string.Empty) : Encoding.UTF8.GetString(memStream.ToArray()).Replace("\0", string.Empty);
                            }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

        }

        public static byte[] Encrypt(this byte[] data, string password)
        {
            return data == null ? null : Crypt(data, password, true);
        }

        public static byte[] Decrypt(this byte[] data, string password)
        {
            return data == null ? null : Crypt(data, password, false);
        }

        private static byte[] Crypt(byte[] sourceBytes, string password, bool encrypt)
        {
            byte[] salt = Encoding.ASCII.GetBytes("SALT-PLACEHOLDER");

            Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt);
            Rfc2898DeriveBytes iv = new Rfc2898DeriveBytes("*" + password + "*", salt);

            try
            {
                if (encrypt)
                {
                    RijndaelManaged aes = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = iv.GetBytes(16) };

                    using (aes)
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream cryptStream = new CryptoStream(memStream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                            {
                                cryptStream.Write(sourceBytes, 0, sourceBytes.Length);

                                // Pads with zero bytes to the next multiple of 256. For example,
                                // 300 bytes get (256 - 44) % 256 = 212 zeros, while 512 bytes get
                                // none.
                                int residual = (256 - (sourceBytes.Length % 256)) % 256;

                                if (residual > 0)
                                {
                                    for (int x = 0; x < residual; x++)
                                    {
                                        cryptStream.WriteByte(0);
                                    }
                                }

                                cryptStream.FlushFinalBlock();

                                // For 300 bytes this is 512, so the result is 516 bytes: a 4-byte
                                // length, then 512 ciphertext bytes. An empty array yields just a
                                // 4-byte length of 0.
                                int roundedLength = ((int)Math.Ceiling((double)sourceBytes.Length / 256)) * 256;

                                byte[] final = new byte[roundedLength + 4];

                                // BitConverter writes the length in the machine's byte order; the
                                // decrypt branch reads it back least significant byte first.
                                Array.Copy(BitConverter.GetBytes(sourceBytes.Length), 0, final, 0, 4);
                                Array.Copy(memStream.GetBuffer(), 0, final, 4, roundedLength);
                                return final;
                            }
                        }
                    }
                }
                else
                {
                    RijndaelManaged aes = new RijndaelManaged { Padding = PaddingMode.Zeros, Key = key.GetBytes(32), IV = iv.GetBytes(16) };

                    using (aes)
                    {
                        using (MemoryStream memStream = new MemoryStream())
                        {
                            using (CryptoStream cryptStream = new CryptoStream(memStream, aes.CreateDecryptor(), CryptoStreamMode.Write))
                            {
                                int originalSize = sourceBytes.Length - 4;
                                int dataLength = sourceBytes[0] + 256 * sourceBytes[1] + 256 * 256 * sourceBytes[2] + 256 * 256 * 256 * sourceBytes[3];

                                cryptStream.Write(sourceBytes, 4, sourceBytes.Length - 4);

                                // Input produced by the encrypt branch is already a multiple of
                                // 256 bytes, so residual is 0 for it.
                                int residual = (256 - (originalSize % 256)) % 256;

                                if (residual > 0)
                                {
                                    for (int x = 0; x < residual; x++)
                                    {
                                        cryptStream.WriteByte(0);
                                    }
                                }

                                cryptStream.FlushFinalBlock();

                                var dec = new byte[dataLength];

                                // Copying only dataLength bytes drops the zero padding; a 516-byte
                                // input decrypts to 512 bytes and returns the first 300.
                                Array.Copy(memStream.GetBuffer(), dec, dataLength);

                                return dec;
                            }
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        private static byte[] ToCompressedByteArray(this string source)
        {
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes(source)))
            {
                using (var output = new MemoryStream())
                {
                    // leaveOpen keeps output usable after zipStream is disposed. Disposing
                    // zipStream flushes the final compressed data, so ToArray must come after this
                    // block.
                    using (var zipStream = new DeflateStream(output, CompressionMode.Compress, true))
                    {
                        input.WriteTo(zipStream);
                    }

                    return output.ToArray();
                }
            }
        }

        private static string ToUncompressedString(this byte[] compressedBytes)
        {
            using (var input = new MemoryStream(compressedBytes))
            {
                // Expects raw Deflate data such as ToCompressedByteArray makes; StreamReader
                // decodes it as UTF-8 unless a byte order mark says otherwise.
                using (var zipStream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    using (var reader = new StreamReader(zipStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

    }
}
