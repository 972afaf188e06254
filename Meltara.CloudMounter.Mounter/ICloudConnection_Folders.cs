/*
 * Builds per-connection local folders for uploads and downloads by appending the connection's
 * ConnectionId to a base folder, creating the folder if absent.
 */
using System.IO;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter{
    static class ICloudConnection_Folders{
        internal static string MakeUploadsFolder(this ICloudConnection cloud) => 
            cloud.MakeLocalFolder(AppDataFolder.Local);

        internal static string MakeDownloadsFolder(this ICloudConnection cloud) => 
            cloud.MakeLocalFolder(AppDataFolder.Temp);

        private static string MakeLocalFolder(this ICloudConnection cloud, params string[] pathComponents){
            var folder  = Path.Combine(Path.Combine(pathComponents), cloud.BasicOptions.ConnectionId);
            // CreateDirectory does nothing when the folder already exists, so repeated calls
            // return the same path.
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
