/*
 * Mounted drive contract: unmount, an exposed task, and folder encryption operations.
 */
using System.Threading.Tasks;

using Meltara.CloudMounter.Mounter.Crypto;


namespace Meltara.CloudMounter.Mounter
{
    public interface IMountedDrive
    {
        void Unmount();

        Task Task { get; }

        IFolderAPI CryptoApi { get; }
    }
}
