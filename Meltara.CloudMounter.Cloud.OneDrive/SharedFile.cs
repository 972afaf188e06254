using Microsoft.Graph;
using System.IO;
using System.Net.Http;

namespace Meltara.CloudMounter.Cloud.OneDrive {
    /// <summary>File shared by someone else.</summary>
    internal class SharedFile : File {
        /// <summary>
        /// Shared items always report read-only, so the mounter never uploads content over them.
        /// </summary>
        internal SharedFile(string id, string name, long size) : base(id, name, size) { }
        /* Being "read-only" means that it cannot be uploaded */
        public override bool IsReadOnly() => true;
    }
}
