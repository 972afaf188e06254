/*
 * Declares an internal factory contract that turns cloud file metadata, together with an uploads
 * folder, into IFile objects, optionally from a local file name or a content getter.
 */
using System.IO;

using DokanNet;
using FileAccess = DokanNet.FileAccess;
using File = System.IO.File;

using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
    internal interface IFileFactory
    {
        IFile Restore(Cloud.File meta, string uploadsFolder, string localFileName);
        IFile Download(Cloud.File meta, IAsyncCloudFileContentGetter downloader, string uploadsFolder, string downloadsFolder = null);
        IFile CreateEmpty(Cloud.File meta, string uploadsFolder);
    }
}
