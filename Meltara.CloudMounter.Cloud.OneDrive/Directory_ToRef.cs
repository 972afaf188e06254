/*
 * Builds a Graph item reference holding only a directory's id.
 */
using Microsoft.Graph;

namespace Meltara.CloudMounter.Cloud.OneDrive {
    internal static class Directory_ToRef {
        internal static ItemReference ToRef(this Directory directory)
            => new ItemReference() { Id = directory.Id };
    }
}
