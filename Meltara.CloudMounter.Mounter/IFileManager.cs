/*
 * Exposes the local download and upload folders and a cloud content getter.
 */
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter{
    interface IFileManager{
        string GetDownloadsFolder();
        string GetUploadsFolder();

        IAsyncCloudFileContentGetter GetContentGetter();
    }
}
