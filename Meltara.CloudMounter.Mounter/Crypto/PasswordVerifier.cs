using System;
using System.Linq;
using System.Text;

namespace Meltara.CloudMounter.Mounter.Crypto
{
    /// <summary>
    /// Reads a folder's signature (".CMEncrypted"): a tag from Crypto.Hint_Offset bytes, then the hint.
    /// </summary>
    public sealed class PasswordVerifier
    {
        readonly byte[] signature;

        public PasswordVerifier(byte[] signature)
        {
            this.signature = signature;
        }

        public string Hint => signature.Length < Crypto.Hint_Offset ? "" : Encoding.UTF8.GetString(signature, Crypto.Hint_Offset, signature.Length - Crypto.Hint_Offset);

        /// <summary>
        /// Throws InvalidPasswordException when the crypto was made from another password.
        /// </summary>
        public bool AreFilenamesEncrypted(Crypto crypto)
        {
            var tag = signature.Take(Crypto.Hint_Offset);
            var hint = signature.Skip(Crypto.Hint_Offset).ToArray();
            foreach (var encryptNames in new[] { true, false })
                if (tag.SequenceEqual(crypto.Sign(encryptNames, hint)))
                    return encryptNames;
            throw new InvalidPasswordException();
        }
    }
}
