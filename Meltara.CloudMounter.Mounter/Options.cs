/*
 * Saved settings for one mounted drive: cloud options, pending uploads, drive letter, label and
 * mount state, all serialized under short data-member names.
 */
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
    [System.Runtime.Serialization.DataContract]
    public sealed class Options
    {
        [System.Runtime.Serialization.DataMember(Name = "cloud")]
        public readonly BasicOptions CloudOptions;

        
        [System.Runtime.Serialization.DataMember(Name = "uploads")]
        public Uploads Uploads;
        
        [System.Runtime.Serialization.DataMember(Name = "letter")]
        public string Letter;
        
        [System.Runtime.Serialization.DataMember(Name = "label")]
        public string Label;
        
        [System.Runtime.Serialization.DataMember(Name = "mounted")]
        public bool? ShouldMount;

        public Options(BasicOptions options)
        {
            CloudOptions = options;
            // The label starts out as the cloud user name.
            Label = options.User;
        }
    }

    public static class Options_Extensions
    {
        /// <summary>
        /// For Letter "M" this gives "M:\".
        /// </summary>
        public static string GetMountPoint(this Options options) => $"{options.Letter}:\\";
    }
}
