using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Meltara.CloudMounter.Mounter.Crypto
{
    /// <summary>
    /// Keys derived from a password. File content is encrypted block by block with AES in CFB mode
    /// from a fixed IV: the callers give no block position, so equal plaintext prefixes of blocks
    /// give equal ciphertext prefixes. CFB keeps the length and any prefix of a block decrypts
    /// alone, so a block cut or extended by a size change keeps its content.
    /// </summary>
    public sealed class Crypto
    {
        const int BlockSize = 65536;

        /// <summary>
        /// The signature starts with a 32-byte tag; the hint (UTF-8) follows.
        /// </summary>
        public const int Hint_Offset = 32;

        static readonly byte[] Salt = Encoding.UTF8.GetBytes("Meltara.CloudMounter.Mounter.Crypto");
        const int Iterations = 100000;

        readonly byte[] contentKey;
        readonly byte[] macKey;

        public Crypto(string password)
        {
            byte[] master;
            using (var kdf = new Rfc2898DeriveBytes(password, Salt, Iterations, HashAlgorithmName.SHA256))
                master = kdf.GetBytes(32);
            using (var hmac = new HMACSHA256(master))
            {
                contentKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("content"));
                macKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("mac"));
            }
        }

        public static long Align(long position) => position - position % BlockSize;

        /// <summary>
        /// Transforms the whole stream (one block) and hands the result, of the same length and at
        /// position 0, to the predicate.
        /// </summary>
        public T Transform<T>(MemoryStream block, bool encrypt, Func<MemoryStream, T> predicate)
        {
            using (var result = new MemoryStream(Cfb(new byte[16], block.ToArray(), encrypt)))
                return predicate(result);
        }

        public Stream MakeSignature(string hint, bool encryptNames)
        {
            var hintBytes = Encoding.UTF8.GetBytes(hint ?? "");
            return new MemoryStream(Sign(encryptNames, hintBytes).Concat(hintBytes).ToArray());
        }

        internal byte[] Sign(bool encryptNames, byte[] hint) => Mac((byte)(encryptNames ? 'S' : 's'), hint);

        /// <summary>
        /// HMAC-SHA256 of a domain byte followed by data.
        /// </summary>
        internal byte[] Mac(byte domain, byte[] data)
        {
            using (var hmac = new HMACSHA256(macKey))
                return hmac.ComputeHash(new[] { domain }.Concat(data).ToArray());
        }

        /// <summary>
        /// AES-CFB with 128-bit segments; a last short segment uses part of the keystream.
        /// </summary>
        internal byte[] Cfb(byte[] iv, byte[] data, bool encrypt)
        {
            var result = new byte[data.Length];
            var feedback = (byte[])iv.Clone();
            var keystream = new byte[16];
            using (var aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = contentKey;
                using (var ecb = aes.CreateEncryptor())
                    for (int i = 0; i < data.Length; i += 16)
                    {
                        ecb.TransformBlock(feedback, 0, 16, keystream, 0);
                        int n = Math.Min(16, data.Length - i);
                        for (int j = 0; j < n; j++)
                            result[i + j] = (byte)(data[i + j] ^ keystream[j]);
                        Array.Copy(encrypt ? result : data, i, feedback, 0, n);
                    }
            }
            return result;
        }
    }
}
