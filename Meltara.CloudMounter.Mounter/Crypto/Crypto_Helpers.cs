using System;
using System.Linq;
using System.Text;

namespace Meltara.CloudMounter.Mounter.Crypto
{
    /// <summary>
    /// Names are encrypted deterministically: a 16-byte IV is the HMAC of the name, then AES-CFB.
    /// IV and ciphertext are written in lowercase base32, so they survive file systems and clouds
    /// that ignore or change case.
    /// </summary>
    public static class Crypto_Helpers
    {
        const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

        public static string EncodeName(Crypto crypto, string name)
        {
            var plain = Encoding.UTF8.GetBytes(name);
            var iv = crypto.Mac((byte)'N', plain).Take(16).ToArray();
            var bytes = iv.Concat(crypto.Cfb(iv, plain, true)).ToArray();
            var text = new StringBuilder();
            for (int bit = 0; bit < bytes.Length * 8; bit += 5)
            {
                int i = bit / 8, pair = (bytes[i] << 8) | (i + 1 < bytes.Length ? bytes[i + 1] : 0);
                text.Append(Alphabet[(pair >> (11 - bit % 8)) & 31]);
            }
            return text.ToString();
        }

        public static string DecodeName(Crypto crypto, string encoded)
        {
            var bytes = new byte[encoded.Length * 5 / 8];
            int buffer = 0, bits = 0, count = 0;
            foreach (var c in encoded.ToLowerInvariant())
            {
                var value = Alphabet.IndexOf(c);
                if (value < 0)
                    throw new FormatException($"'{encoded}' is not an encoded name");
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes[count++] = (byte)(buffer >> bits);
                }
            }
            var iv = bytes.Take(16).ToArray();
            return Encoding.UTF8.GetString(crypto.Cfb(iv, bytes.Skip(16).ToArray(), false));
        }
    }
}
