using Microsoft.Graph;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud.OneDrive {
    internal static class Metafile_Extensions {
        /// <summary>
        /// The full response is read so the returned DriveItem can be deserialized.
        /// </summary>
        internal static Task<DriveItem> PutContentAsync(this IDriveItemRequestBuilder meta, Stream content, CancellationToken cancellationToken)
            => meta.Content.Request().PutAsync<DriveItem>(content, cancellationToken, HttpCompletionOption.ResponseContentRead);
        internal static DriveInfo ToDriveInfo(this Quota quota) => new DriveInfo(quota.Used, quota.Remaining, quota.Total);
        internal static Directory ToDirectory(this DriveItem meta)
                => new Directory(meta.Id, meta.Name).FillTime(meta);
        /// <summary>
        /// A missing size becomes 0.
        /// </summary>
        internal static File ToFile(this DriveItem meta)
                => new File(meta.Id, meta.Name, meta.Size ?? 0).FillTime(meta);
        /// <summary>
        /// Only the DateTime part is kept, so the offset is dropped and the clock time stays as
        /// Graph sent it.
        /// </summary>
        private static E FillTime<E>(this E entry, DriveItem meta) where E : Entry {
            entry.Created = meta.CreatedDateTime?.DateTime;
            entry.Modified = meta.LastModifiedDateTime?.DateTime;
            return entry;
        }
        /// <summary>
        /// Any item with a Folder facet becomes a directory; everything else becomes a file.
        /// </summary>
        internal static Entry ToEntry(this DriveItem meta) => meta.Folder == null ? meta.ToFile() : (Entry) meta.ToDirectory();

        /// <summary>This one is used for shared items, because their id is not usable with API request to the owner drive,
        /// and so they cannot be actually deeply browsed.
        /// We create a fake entry coherent with its type, which should prevent the user from navigating inside it.</summary>
        internal static Entry ToFakeEntry(this DriveItem meta)
            => ((meta.Folder ?? meta.RemoteItem?.Folder) != null ? (Entry) new SharedDirectory(meta.Id, meta.Name) : new SharedFile(meta.Id, meta.Name, meta.Size ?? meta.RemoteItem?.Size ?? 0)).FillTime(meta);
    }
}
