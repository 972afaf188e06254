/*
 * Declares the folder encryption contract: asynchronous encrypt and decrypt with optional progress
 * reporting and cancellation, synchronous lock and unlock, password verifier lookup, and a
 * per-folder state read back as a single byte.
 */
using Meltara.CloudMounter.Mounter.Crypto.DataStructures;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Mounter.Crypto
{
    internal enum FolderState : int{
        NoMenu = 0,
        /// <summary>
        /// Each nonzero member is a letter's character code, so every value fits in one byte.
        /// </summary>
        Decrypted = (byte)'D',
        Unlocked = (byte)'U',
        Locked = (byte)'L',
        
    }

    public interface IFolderAPI
    {
        Task EncryptAsync(String folder, String password, String hint, bool encryptFiles, bool encryptNames, CancellationToken cancellationToken, IProgress<Progress> contentEncryptionProgress = null);
        Task DecryptAsync(String folder, String password, CancellationToken cancellationToken, IProgress<Progress> contentDecryptionProgress = null);
        void Lock(String folder);
        void Unlock(String folder, String password);
        Task<PasswordVerifier> GetPasswordVerifierAsync(String folder);
        Byte GetState(String folder);
    }


}
