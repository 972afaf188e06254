/*
 * Creates two per-user directories once, when the class is first used: a persistent one under
 * local application data and one under the system temp path.
 */
using System;
using System.IO;

namespace Meltara.CloudMounter.Mounter
{
    public static class AppDataFolder
    {
        static string MakeDir(params string[] parts)
        {
            var dir = Path.Combine(parts);
            Directory.CreateDirectory(dir);
            return dir;
        }
        public static readonly string Local = MakeDir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Meltara Software", "CloudMounter");
        /// <summary>
        /// Path.GetRandomFileName gives each process run its own fresh temp subfolder.
        /// </summary>
        public static readonly string Temp = MakeDir(Path.GetTempPath(), "MeltaraCloudMounter", Path.GetRandomFileName());
    }
}
