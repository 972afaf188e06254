// Stand-in for Microsoft.Graph and Microsoft.Graph.Core 1.x, with only the members that
// Meltara.CloudMounter.Cloud.OneDrive calls. Instead of Microsoft's service it works on the folder
// named by ONEDRIVE_STANDIN_ROOT: the signed-in user's drive is its "drive" folder, the items shared
// with the user lie in its "shared" folder, and a request passes only with a bearer token listed in
// its "tokens" file, where the Microsoft.Identity.Client stand-in lists the tokens it issues.
// Ids: "/" is the root, "/a/b" an item of the drive, "s:/a" a shared item, which may not be changed and,
// as in Graph's sharedWithMe, carries its size and folder facet on its remoteItem.
// A builder here is its own request: Request() returns the builder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Graph {
    public interface IAuthenticationProvider {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }
    public class DelegateAuthenticationProvider : IAuthenticationProvider {
        private readonly Func<HttpRequestMessage, Task> authenticate;
        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticate) => this.authenticate = authenticate;
        public Task AuthenticateRequestAsync(HttpRequestMessage request) => authenticate(request);
    }
    public class Error {
        public string Code { get; set; }
    }
    public class ServiceException : Exception {
        public Error Error { get; }
        public ServiceException(Error error) : base(error.Code) => Error = error;
    }
    public class Folder { }
    public class ItemReference {
        public string Id { get; set; }
    }
    public class RemoteItem {
        public long? Size { get; set; }
        public Folder Folder { get; set; }
    }
    public class DriveItem {
        public string Id { get; set; }
        public string Name { get; set; }
        public long? Size { get; set; }
        public Folder Folder { get; set; }
        public ItemReference ParentReference { get; set; }
        public RemoteItem RemoteItem { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
    }
    public class Quota {
        public long? Used { get; set; }
        public long? Remaining { get; set; }
        public long? Total { get; set; }
    }
    public class Drive {
        public Quota Quota { get; set; }
    }
    public class UploadSession {
        public string UploadUrl { get; set; }
    }

    public interface IGraphServiceClient {
        IGraphServiceClient Me { get; }
        DriveRequestBuilder Drive { get; }
    }
    public class GraphServiceClient : IGraphServiceClient {
        private readonly IAuthenticationProvider authenticationProvider;
        public GraphServiceClient(IAuthenticationProvider authenticationProvider) {
            this.authenticationProvider = authenticationProvider;
            foreach (var folder in new[] { "drive", "shared", "sessions" })
                Directory.CreateDirectory(Service.At(folder));
        }
        /// <summary>/me/drive and /drive are the same drive.</summary>
        public IGraphServiceClient Me => this;
        public DriveRequestBuilder Drive => new DriveRequestBuilder(this);

        /// <summary>Every request but the upload session's chunks carries the caller's token.</summary>
        internal async Task Authenticate() {
            var request = new HttpRequestMessage();
            await authenticationProvider.AuthenticateRequestAsync(request);
            var token = request.Headers.Authorization?.Parameter;
            var tokens = Service.At("tokens");
            if (token == null || !File.Exists(tokens) || !File.ReadAllLines(tokens).Contains(token))
                throw Service.Fail("InvalidAuthenticationToken");
        }
    }

    internal static class Service {
        internal static string At(string name) => Path.Combine(Environment.GetEnvironmentVariable("ONEDRIVE_STANDIN_ROOT"), name);
        internal static ServiceException Fail(string code) => new ServiceException(new Error { Code = code });
        internal static bool IsShared(string id) => id.StartsWith("s:");
        /// <summary>An id that names no item, or an item under a folder that is not there, is itemNotFound.</summary>
        internal static string PathOf(string id) {
            if (!id.StartsWith("/") && !IsShared(id)) throw Fail("itemNotFound");
            var path = Path.Combine(At(IsShared(id) ? "shared" : "drive"), id.Substring(IsShared(id) ? 2 : 0).TrimStart('/'));
            if (!Directory.Exists(Path.GetDirectoryName(path))) throw Fail("itemNotFound");
            return path;
        }
        internal static string Child(string id, string name) => id.TrimEnd('/') + "/" + name;
        internal static void Change(string id) {
            if (IsShared(id)) throw Fail("accessDenied");
        }
        internal static DriveItem Item(string id) {
            var path = PathOf(id);
            var info = Directory.Exists(path) ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path);
            if (!info.Exists) throw Fail("itemNotFound");
            var size = (info as FileInfo)?.Length;
            var folder = info is DirectoryInfo ? new Folder() : null;
            // An item shared with the user ("s:/a", not the items under it) is a remote item.
            var remote = IsShared(id) && id.LastIndexOf('/') == 2;
            return new DriveItem {
                Id = id,
                Name = id == "/" ? "root" : info.Name,
                Size = remote ? null : size,
                RemoteItem = remote ? new RemoteItem { Size = size, Folder = folder } : null,
                Folder = remote ? null : folder,
                ParentReference = id == "/" ? null : new ItemReference { Id = id.Substring(0, Math.Max(id.LastIndexOf('/'), 1)) },
                CreatedDateTime = info.CreationTimeUtc,
                LastModifiedDateTime = info.LastWriteTimeUtc
            };
        }
    }

    public class DriveRequestBuilder {
        /// <summary>The stand-in's drive holds 5 GiB.</summary>
        private const long TOTAL = 5L << 30;
        private readonly GraphServiceClient client;
        internal DriveRequestBuilder(GraphServiceClient client) => this.client = client;
        public DriveRequestBuilder Request() => this;
        public async Task<Drive> GetAsync() {
            await client.Authenticate();
            var used = new DirectoryInfo(Service.At("drive")).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
            return new Drive { Quota = new Quota { Used = used, Remaining = TOTAL - used, Total = TOTAL } };
        }
        public IDriveItemRequestBuilder Root => Items["/"];
        public DriveItemsRequestBuilder Items => new DriveItemsRequestBuilder(client);
        public ChildrenRequest SharedWithMe() => new ChildrenRequest(client, "s:", 0);
    }
    public class DriveItemsRequestBuilder {
        private readonly GraphServiceClient client;
        internal DriveItemsRequestBuilder(GraphServiceClient client) => this.client = client;
        public IDriveItemRequestBuilder this[string id] => new DriveItemRequestBuilder(client, id);
    }

    public interface IDriveItemRequestBuilder {
        DriveItemRequestBuilder Request();
        ChildrenRequest Children { get; }
        ContentRequest Content { get; }
        IDriveItemRequestBuilder ItemWithPath(string path);
        UploadSessionRequest CreateUploadSession();
    }
    public class DriveItemRequestBuilder : IDriveItemRequestBuilder {
        private readonly GraphServiceClient client;
        private readonly string id;
        internal DriveItemRequestBuilder(GraphServiceClient client, string id) {
            this.client = client;
            this.id = id;
        }
        public DriveItemRequestBuilder Request() => this;
        public ChildrenRequest Children => new ChildrenRequest(client, id, 0);
        public ContentRequest Content => new ContentRequest(client, id);
        public IDriveItemRequestBuilder ItemWithPath(string path) => new DriveItemRequestBuilder(client, Service.Child(id, path));
        public UploadSessionRequest CreateUploadSession() => new UploadSessionRequest(client, id);

        public async Task<DriveItem> GetAsync() {
            await client.Authenticate();
            return Service.Item(id);
        }
        /// <summary>Renames to Name and moves under ParentReference, each when given.</summary>
        public async Task<DriveItem> UpdateAsync(DriveItem update) {
            await client.Authenticate();
            Service.Change(id);
            var item = Service.Item(id);
            var target = Service.Child(update.ParentReference?.Id ?? item.ParentReference.Id, update.Name ?? item.Name);
            Service.Change(target);
            // A target name already in use makes Directory.Move or File.Move throw an IOException
            // here. Graph reports a name conflict as a ServiceException instead.
            if (target != id) {
                if (item.Folder != null) Directory.Move(Service.PathOf(id), Service.PathOf(target));
                else File.Move(Service.PathOf(id), Service.PathOf(target));
            }
            return Service.Item(target);
        }
        public async Task DeleteAsync() {
            await client.Authenticate();
            Service.Change(id);
            if (Service.Item(id).Folder != null) Directory.Delete(Service.PathOf(id), true);
            else File.Delete(Service.PathOf(id));
        }
    }

    /// <summary>A folder's children in pages of PAGE items, in name order.</summary>
    public class ChildrenRequest {
        private const int PAGE = 200;
        private readonly GraphServiceClient client;
        private readonly string id;
        private readonly int skip;
        internal ChildrenRequest(GraphServiceClient client, string id, int skip) {
            this.client = client;
            this.id = id;
            this.skip = skip;
        }
        public ChildrenRequest Request() => this;
        public async Task<DriveItemCollectionPage> GetAsync() {
            await client.Authenticate();
            Service.Item(id);
            var names = new DirectoryInfo(Service.PathOf(id)).EnumerateFileSystemInfos().Select(info => info.Name).OrderBy(name => name, StringComparer.Ordinal).ToList();
            var page = new DriveItemCollectionPage();
            page.AddRange(names.Skip(skip).Take(PAGE).Select(name => Service.Item(Service.Child(id, name))));
            if (skip + PAGE < names.Count) page.NextPageRequest = new ChildrenRequest(client, id, skip + PAGE);
            return page;
        }
        /// <summary>Adds the folder that item names.</summary>
        public async Task<DriveItem> AddAsync(DriveItem item) {
            await client.Authenticate();
            var child = Service.Child(id, item.Name);
            Service.Change(child);
            Directory.CreateDirectory(Service.PathOf(child));
            return Service.Item(child);
        }
    }
    public class DriveItemCollectionPage : List<DriveItem> {
        public ChildrenRequest NextPageRequest { get; internal set; }
    }

    public class ContentRequest {
        /// <summary>Larger content must go through an upload session.</summary>
        private const long SIMPLE_UPLOAD_LIMIT = 4 << 20;
        private readonly GraphServiceClient client;
        private readonly string id;
        internal ContentRequest(GraphServiceClient client, string id) {
            this.client = client;
            this.id = id;
        }
        public ContentRequest Request() => this;
        /// <summary>
        /// cancellationToken and completionOption are ignored. The whole content is read into
        /// memory before the stream is returned, whereas Graph's stream reads from the HTTP
        /// response.
        /// </summary>
        public async Task<Stream> GetAsync(CancellationToken cancellationToken, HttpCompletionOption completionOption) {
            await client.Authenticate();
            Service.Item(id);
            return new MemoryStream(File.ReadAllBytes(Service.PathOf(id)));
        }
        /// <summary>Writes the item's content, making the file when it is new.</summary>
        public async Task<T> PutAsync<T>(Stream content, CancellationToken cancellationToken, HttpCompletionOption completionOption) where T : DriveItem {
            await client.Authenticate();
            Service.Change(id);
            var data = new MemoryStream();
            // completionOption is ignored here.
            await content.CopyToAsync(data, 81920, cancellationToken);
            if (data.Length > SIMPLE_UPLOAD_LIMIT) throw Service.Fail("requestTooLarge");
            File.WriteAllBytes(Service.PathOf(id), data.ToArray());
            return (T)Service.Item(id);
        }
    }

    /// <summary>An upload session is a file in the "sessions" folder, with the id of its item beside it.</summary>
    public class UploadSessionRequest {
        private readonly GraphServiceClient client;
        private readonly string id;
        internal UploadSessionRequest(GraphServiceClient client, string id) {
            this.client = client;
            this.id = id;
        }
        public UploadSessionRequest Request() => this;
        public async Task<UploadSession> PostAsync(CancellationToken cancellationToken) {
            await client.Authenticate();
            Service.Change(id);
            Service.PathOf(id);
            var url = Service.At(Path.Combine("sessions", Guid.NewGuid().ToString("N")));
            File.WriteAllText(url + ".item", id);
            // UploadUrl is a local file path, not the https address Graph returns.
            // ChunkedUploadProvider here writes to that file directly.
            File.Create(url).Dispose();
            return new UploadSession { UploadUrl = url };
        }
    }

    /// <summary>Sends the stream's content to the session in chunks; the last chunk completes the item.</summary>
    public class ChunkedUploadProvider {
        private const int CHUNK = 320 * 1024 * 4;
        private readonly UploadSession session;
        private readonly Stream stream;
        /// <summary>
        /// The client argument is ignored: chunks are written straight to the session file, with no
        /// HTTP request and no token check. Graph's provider sends each chunk as an HTTP PUT to the
        /// upload URL.
        /// </summary>
        public ChunkedUploadProvider(UploadSession session, IGraphServiceClient client, Stream stream) {
            this.session = session;
            this.stream = stream;
        }
        public async Task<DriveItem> UploadAsync() {
            var chunk = new byte[CHUNK];
            long offset = 0, total = stream.Length;
            DriveItem item;
            do {
                int length = 0, read;
                while (length < CHUNK && (read = await stream.ReadAsync(chunk, length, CHUNK - length)) > 0) length += read;
                if (length == 0 && offset < total) throw new EndOfStreamException();
                item = PutChunk(chunk, length, offset, total);
                offset += length;
            } while (offset < total);
            return item;
        }
        /// <summary>What the service does with one chunk (a PUT of bytes offset.. of total to UploadUrl).</summary>
        private DriveItem PutChunk(byte[] chunk, int length, long offset, long total) {
            var url = session.UploadUrl;
            using (var file = new FileStream(url, FileMode.Open, FileAccess.Write)) {
                file.Position = offset;
                file.Write(chunk, 0, length);
            }
            if (offset + length < total) return null;
            var id = File.ReadAllText(url + ".item");
            File.Delete(Service.PathOf(id));
            File.Move(url, Service.PathOf(id));
            File.Delete(url + ".item");
            return Service.Item(id);
        }
    }
}
