using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;

namespace Meltara.CloudMounter.Cloud.S3 {
	/// <summary>
	/// Ids are "bucket/key": a folder's key is its prefix, ending in "/", and a bucket's is empty.
	/// The root of a drive showing every bucket has the id "".
	/// </summary>
	internal sealed class Connection : ICloudConnection {
		private readonly Options options;
		private readonly AmazonS3Client client;
		private readonly string root;

		internal Connection(Options options, AmazonS3Client client, string bucket) {
			this.options = options;
			this.client = client;
			root = bucket == null ? "" : bucket + "/";
		}

		public BasicOptions BasicOptions => options;

		private static T Run<T>(Task<T> task) => task.GetAwaiter().GetResult();

		private static (string bucket, string key) Split(string id) {
			var slash = id.IndexOf('/');
			return (id.Substring(0, slash), id.Substring(slash + 1));
		}

		private static string NameOf(string id) {
			var path = id.TrimEnd('/');
			return path.Substring(path.LastIndexOf('/') + 1);
		}

		/// <summary>
		/// Every page of the listing under a folder; with delimiter "/", only its own level.
		/// </summary>
		private IEnumerable<ListObjectsV2Response> List(string id, string delimiter) {
			var (bucket, key) = Split(id);
			var request = new ListObjectsV2Request { BucketName = bucket, Prefix = key, Delimiter = delimiter };
			ListObjectsV2Response response;
			do {
				response = Run(client.ListObjectsV2Async(request));
				yield return response;
				request.ContinuationToken = response.NextContinuationToken;
			} while(response.IsTruncated);
		}

		/// <summary>
		/// The ids of the objects a file or folder is made of, a folder's marker included.
		/// </summary>
		private List<string> Objects(Entry entry) {
			if(entry is File)
				return new List<string> { entry.Id };
			var bucket = Split(entry.Id).bucket + "/";
			return List(entry.Id, null).SelectMany(r => r.S3Objects).Select(o => bucket + o.Key).ToList();
		}

		private Task Put(string id, Stream content, CancellationToken cancellationToken) {
			var (bucket, key) = Split(id);
			return client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, InputStream = content, AutoCloseStream = false }, cancellationToken);
		}

		public Directory GetRootDirectory() => new Directory(root, "");

		public IEnumerable<Entry> GetChildren(Directory parent) {
			if(parent.Id == "")
				return Run(client.ListBucketsAsync()).Buckets.Select(b => new Directory(b.BucketName + "/", b.BucketName) { Created = b.CreationDate }).ToList();
			var bucket = Split(parent.Id).bucket + "/";
			return List(parent.Id, "/").SelectMany(r => r.CommonPrefixes.Select(p => (Entry)new Directory(bucket + p, NameOf(p)))
				.Concat(r.S3Objects.Where(o => !o.Key.EndsWith("/")).Select(o => new File(bucket + o.Key, NameOf(o.Key), o.Size) { Modified = o.LastModified }))).ToList();
		}

		public Entry Get(string id) {
			if(id == "" || id.EndsWith("/"))
				return new Directory(id, NameOf(id));
			var (bucket, key) = Split(id);
			var meta = Run(client.GetObjectMetadataAsync(bucket, key));
			return new File(id, NameOf(id), meta.ContentLength) { Modified = meta.LastModified };
		}

		/// <summary>
		/// S3 has no quota, so no figure is known.
		/// </summary>
		public DriveInfo GetDrive() => new DriveInfo(null, null, null);

		/// <summary>
		/// A folder is a marker object; at the top of a drive showing every bucket, a bucket.
		/// </summary>
		public Directory MakeDir(Directory parent, string name) {
			var id = parent.Id + name + "/";
			if(parent.Id == "")
				Run(client.PutBucketAsync(name));
			else
				Put(id, Stream.Null, default(CancellationToken)).Wait();
			return new Directory(id, name);
		}

		public File NewFile(Directory parent, string name) {
			Put(parent.Id + name, Stream.Null, default(CancellationToken)).Wait();
			return new File(parent.Id + name, name, 0);
		}

		public async Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default(CancellationToken)) {
			await Put(parent.Id + name, content, cancellationToken).ConfigureAwait(false);
			return new File(parent.Id + name, name, content.Length);
		}

		public async Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default(CancellationToken)) {
			var (bucket, key) = Split(file.Id);
			using(var response = await client.GetObjectAsync(bucket, key, cancellationToken).ConfigureAwait(false))
				await response.ResponseStream.CopyToAsync(content, cancellationToken).ConfigureAwait(false);
		}

		public Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken) => Put(file.Id, content, cancellationToken);

		/// <summary>
		/// Copies every object, then deletes the source; a bucket is removed too.
		/// </summary>
		public Entry Move(Entry source, Directory destination, string name, IEnumerable<string> uploads, IFileCache fileCache) {
			if(!IsMoveSafe(source, uploads))
				throw new Error.Entry.MoveNotAllowed(source);
			var id = destination.Id + name + (source is Directory ? "/" : "");
			foreach(var each in Objects(source)) {
				var (bucket, key) = Split(each);
				var (toBucket, toKey) = Split(each.ReplacePrefix(source.Id, id));
				Run(client.CopyObjectAsync(bucket, key, toBucket, toKey));
			}
			Remove(source);
			foreach(var each in source.FilterFilesIn(fileCache.Keys, '/').ToList())
				fileCache.Moved(each, each.ReplacePrefix(source.Id, id));
			return source is File ? new File(id, name, source.GetFileSize()) { Modified = source.Modified } : (Entry)new Directory(id, name);
		}

		public void Remove(Entry source) {
			foreach(var each in Objects(source)) {
				var (bucket, key) = Split(each);
				Run(client.DeleteObjectAsync(bucket, key));
			}
			if(Split(source.Id).key == "")
				Run(client.DeleteBucketAsync(Split(source.Id).bucket));
		}

		/// <summary>
		/// A move copies the objects, so none of them may be uploading.
		/// </summary>
		public bool IsMoveSafe(Entry source, IEnumerable<string> uploadingFiles) => !source.FilterFilesIn(uploadingFiles, '/').Any();

		public void Dispose() {
			client.Dispose();
		}
	}
}
