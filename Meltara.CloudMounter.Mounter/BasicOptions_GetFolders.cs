/*
 * Maps a connection's ConnectionId to an uploads folder under the persistent local folder and a
 * downloads folder under the per-run temp folder.
 */
using Meltara.CloudMounter.Cloud;
using System.IO;

namespace Meltara.CloudMounter.Mounter
{
    public static class BasicOptions_GetFolders
    {
        public static string GetUploadsFolder(this BasicOptions options)
        {
            return GetFolder(AppDataFolder.Local, options);
        }

        public static string GetDownloadsFolder(this BasicOptions options)
        {
            return GetFolder(AppDataFolder.Temp, options);
        }

        /// <summary>
        /// Only builds the path: unlike AppDataFolder, this does not create the per-connection
        /// subfolder.
        /// </summary>
        private static string GetFolder(string parentFolder, BasicOptions options)
        {
            return Path.Combine(parentFolder, options.ConnectionId);
        }
    }
}
