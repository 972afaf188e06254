/*
 * Reads the file object stored in a Dokan handle's context, or null when the context holds
 * something else.
 */
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Mounter.Crypto;
using DokanNet;

namespace Meltara.CloudMounter.Mounter
{
    internal static class DokanFileInfo_GetFile
    {
        internal static IFile GetFile(this DokanFileInfo info) => info.Context as IFile;
    }
}
