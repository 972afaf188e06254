using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud.OneDrive {
    /// <summary>
    /// Synchronous members block on each request and pass failures through CheckException, so bad
    /// tokens and denied access reach the mounter as its own errors.
    /// </summary>
    internal sealed class Connection : ICloudConnection, IAsyncCloudFileContentGetter, IAsyncCloudFileContentSetter, ICloudFileMover {
        internal const string
            ID_SHARED_WITH_ME = "shared-with-me";
        private IGraphServiceClient client;
        public BasicOptions BasicOptions => Options;
        public Options Options { get; }
        internal Connection(IGraphServiceClient client, Options options) {
            this.client = client;
            Options = options;
        }
        /// <summary>
        /// The whole response body is read before it is copied into the caller's stream.
        /// </summary>
        public Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken)
            => GetMeta(file).Content.Request().GetAsync(cancellationToken, System.Net.Http.HttpCompletionOption.ResponseContentRead)
                            .CopyToAsync(content, cancellationToken)
                            .FilterException(CheckException);
        /* There are two ways to upload files.
            * The first is suitable for small files (chad up to 4 (or 10) MB).
            * The second is for larger ones (and also lets you upload large ones conveniently).
            * The larger ones (not just small ones) cannot be uploaded with the simpler call.
            
            But there's a snag: While you can create an empty file with, in fact, INITIAL upload (when there's no file yet),
            you're not allowed to create a non-empty file with LARGE (SESSION) upload (when there's no file yet).
            But if the file already exists, you're free to upload the content through the LARGE one even when it's small.
            Therefore, first we check that the file exists. If not, we create an empty one. After this, we can proceed with upload. */
        /* OneDrive API uses MB = 1,048,576, but they be confused, it should be 1,000,000. */
        const long MB = 1000*1000, SMALL_FILE_SIZE_LIMIT = 4*MB;
        /// <summary>
        /// Content shorter than 4,000,000 bytes goes in one PUT; 4,000,000 bytes and above use an
        /// upload session. Length is read, so the stream must support it.
        /// </summary>
        public async Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken) {
            var metafile = GetMeta(file);
            if (content.Length < SMALL_FILE_SIZE_LIMIT) {
                /* Small ones fit into one call */
                await ExecuteAsync(metafile.PutContentAsync(content, cancellationToken));
            } else {
                /* Big ones require a more complex procedure (partial upload). If the file already exists, it seems to work even for small files. */
                var item = await ExecuteAsync(metafile.Request().GetAsync());
                // The session is addressed by parent id plus name, so the item must already exist
                // and have a parent reference.
                var session = client.Drive.Items[item.ParentReference.Id].ItemWithPath(item.Name).CreateUploadSession();
                var uploadSession = await ExecuteAsync(session.Request().PostAsync(cancellationToken));
                await ExecuteAsync(new ChunkedUploadProvider(uploadSession, client, content).UploadAsync());
            }
        }
        /// <summary>
        /// The result is built eagerly by AddRange, so every page is fetched before this returns.
        /// </summary>
        public IEnumerable<Entry> GetChildren(Directory parent) {
            var result = new List<Entry>();
            /* Add shared folders */
            if (parent.GetName() == "root") result.Add(new SharedDirectory(ID_SHARED_WITH_ME, "Shared with me"));
            result.AddRange(parent.Id == ID_SHARED_WITH_ME ? getShared() : getOwned());
            return result;

            // Follows NextPageRequest until it is null, so all pages are returned, not just the
            // first.
            IEnumerable<Entry> getOwned() {
                var firstPage = Execute(GetMeta(parent).Children.Request().GetAsync());
                foreach (var item in firstPage)
                    yield return item.ToEntry();
                while (firstPage.NextPageRequest != null) {
                    firstPage = Execute(firstPage.NextPageRequest.GetAsync());
                    foreach (var item in firstPage)
                        yield return item.ToEntry();
                }
            }
            // Shared items go through ToFakeEntry because their ids cannot be browsed in the
            // user's own drive.
            IEnumerable<Entry> getShared() {
                var firstPage = Execute(client.Me.Drive.SharedWithMe().Request().GetAsync());
                foreach (var item in firstPage)
                    yield return item.ToFakeEntry();
                while (firstPage.NextPageRequest != null) {
                    firstPage = Execute(firstPage.NextPageRequest.GetAsync());
                    foreach (var item in firstPage)
                        yield return item.ToFakeEntry();
                }
            }
        }
        public DriveInfo GetDrive() => Execute(client.Me.Drive.Request().GetAsync()).Quota.ToDriveInfo();
        public Directory GetRootDirectory() => Execute(client.Me.Drive.Root.Request().GetAsync()).ToDirectory();
        public Directory MakeDir(Directory parent, string name) {
            var children = GetMeta(parent).Children.Request();
            var folder = new DriveItem { Name = name, Folder = new Folder() }; /* The "new Folder()" is needed to denote that this item is a folder. */
            return Execute(children.AddAsync(folder)).ToDirectory();
        }
        /// <summary>
        /// A single update both renames and reparents the item; uploads and fileCache are not used
        /// here.
        /// </summary>
        public Entry Move(Entry source, Directory destination, string name, IEnumerable<string> uploads, IFileCache fileCache) {
            var target = GetMeta(source).Request();
            var item = new DriveItem {
                Name = name,
                ParentReference = destination.ToRef()
            };
            return Execute(target.UpdateAsync(item)).ToEntry();
        }
        public File NewFile(Directory parent, string name) {
            var metafile = GetMeta(parent).ItemWithPath(name);
            /* It's necessary to provide an empty stream to have an empty Content-type header. If absent, we get 411 Length Required. */
            return Execute(metafile.PutContentAsync(Stream.Null, CancellationToken.None)).ToFile();
        }
        /// <summary>
        /// Unlike NewFile, this awaits the request instead of blocking on it.
        /// </summary>
        public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default) {
            var metafile = GetMeta(parent).ItemWithPath(name);
            return (await metafile.PutContentAsync(content, cancellationToken).FilterException(CheckException).ConfigureAwait(false)).ToFile();
        }
        public void Remove(Entry source) => Execute(GetMeta(source).Request().DeleteAsync());
        /// <summary>
        /// Every item request addresses the signed-in user's drive by id, which is why ids from
        /// shared items are kept out of it.
        /// </summary>
        private IDriveItemRequestBuilder GetMeta(Entry entry) => client.Me.Drive.Items[entry.Id];
        /// <summary>
        /// After Dispose, any further call fails on the null client.
        /// </summary>
        public void Dispose() => client = null;

        /// <summary>Mostly for debugging.</summary>
        public Entry Get(string id) => Execute(client.Me.Drive.Items[id].Request().GetAsync()).ToEntry();
        /// <summary>
        /// Only a bad token and "accessDenied" are translated; for anything else this returns
        /// normally and the failure is left to FilterException.
        /// </summary>
        private void CheckException(Exception e) {
            if (e is ServiceException serviceException) {
                if (serviceException.IsBadTokenError()) throw new Error.Auth.Failed() { options = BasicOptions };
                if (serviceException.Error.Code == "accessDenied") throw new Error.AccessDenied(e);
            }
        }
        /// <summary>
        /// Blocks the calling thread; a fault arrives wrapped in an AggregateException from Result
        /// or Wait.
        /// </summary>
        private T Execute<T>(Task<T> request) => request.FilterException(CheckException).Result;
        private void Execute(Task request) => request.FilterException(CheckException).Wait();

        /// <summary>
        /// ConfigureAwait(false) keeps continuations off the caller's context, so they do not need
        /// a thread that a synchronous caller may be blocking.
        /// </summary>
        private ConfiguredTaskAwaitable<T> ExecuteAsync<T>(Task<T> request)
            => request.FilterException(CheckException).ConfigureAwait(false);

        /// <summary>
        /// Moves are always allowed, even while uploads are pending.
        /// </summary>
        public bool IsMoveSafe(Entry source, IEnumerable<string> uploadingFiles) => true;
    }
}
