/*
 * Exposes a local folder as a cloud backend, where each entry id is a full filesystem path. Every
 * operation rebuilds a FileInfo or DirectoryInfo from an id, acts on the disk, and turns the
 * result back into a File or Directory through the extension helpers at the end of the file. Move
 * refuses a source that holds in-progress uploads, then re-keys the cached files to the new path.
 * File contents are streamed with async copies.
 */
using Meltara.CloudMounter.Cloud.Error;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud.Local
{
	internal class Connection : ICloudConnection, IAsyncCloudFileContentGetter, IAsyncCloudFileContentSetter, ICloudFileMover, IDisposable
	{
		public readonly Options Options;


		internal Connection(Options options) {
			this.Options = options;
		}



		public BasicOptions                  BasicOptions => this.Options;

		
		public CloudMounter.Cloud.DriveInfo  GetDrive() {
			// The drive is the volume root of LocalPath, e.g. "D:\Data\Cloud" gives "D:\". So free
			// and total space describe the whole drive, not the folder.
			var inf = new System.IO.DriveInfo(Path.GetPathRoot(this.Options.LocalPath));
			return new CloudMounter.Cloud.DriveInfo(null, inf.AvailableFreeSpace, inf.TotalSize);
		}

		public Cloud.Directory GetRootDirectory() => new Cloud.Directory(this.Options.LocalPath, "");
		public Entry         Get(string id) => new FileInfo(id).ToFile();
		/// <summary>
		/// Children are enumerated lazily, and each FileSystemInfo is converted by ToEntry.
		/// </summary>
		public IEnumerable<Entry>    GetChildren(Cloud.Directory parent) => parent.ToInfo().EnumerateFileSystemInfos().Select((info) => info.ToEntry());
		public Entry         Copy(Entry source, Cloud.Directory destination, string name) {
			// The target path is the destination id joined with the new name. FileInfo.CopyTo
			// without an overwrite flag throws if that file already exists.
			var dest = Path.Combine(destination.Id, name);
			switch(source) {
				case File src:			return src.ToInfo().CopyTo(dest).ToFile();
				case Cloud.Directory dir:	CopyDirs(dir.Id, dest); return new DirectoryInfo(dest).ToDirectory();
			}
			throw new NotImplementedException();
		}
		public Entry         Move(Entry source, Cloud.Directory destination, string name, IEnumerable<string> uploads, IFileCache fileCache) {
			// The whole move is rejected as soon as FilterFilesIn yields any uploading path for
			// the source.
			if(source.FilterFilesIn(uploads, Path.DirectorySeparatorChar).Any())
				throw new Error.Entry.MoveNotAllowed(source);

			var destPath = Path.Combine(destination.Id, name);
			Entry MoveImpl() {
				switch(source) {
					case File src:				src.ToInfo().MoveTo(destPath); return new FileInfo(destPath).ToFile();
					case Cloud.Directory dir:	System.IO.Directory.Move(dir.Id, destPath); return new DirectoryInfo(destPath).ToDirectory();
				}
				throw new NotImplementedException();
			}
			// The disk move runs before the cache is touched, so if MoveImpl throws, the cache
			// keys stay as they were.
			var result = MoveImpl();
			// Each cached key matched for the source gets the source.Id prefix swapped for
			// destPath, so cache entries follow the moved files.
			foreach(var each in source.FilterFilesIn(fileCache.Keys, Path.DirectorySeparatorChar))
				fileCache.Moved(each, each.ReplacePrefix(source.Id, destPath));
			return result;
		}

		private static void      CopyDirs(String source, String destination) {
			// Maps a path found under source to the matching path under destination by replacing
			// the source text.
			String FixPath(string path) => path.Replace(source, destination);
			
			// The root is created first, since GetDirectories does not return source itself. All
			// subfolders, including empty ones, exist before any file is copied into them.
			System.IO.Directory.CreateDirectory(destination);
			foreach(var path in System.IO.Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
				System.IO.Directory.CreateDirectory(FixPath(path));
			foreach(var path in System.IO.Directory.GetFiles(source, "*.*", SearchOption.AllDirectories))
				System.IO.File.Copy(path, FixPath(path), true);
		}
		
		/// <summary>
		/// For a directory, the parameterless Delete removes it only when it is empty.
		/// </summary>
		public void          Remove(Entry source) => source.ToInfo().Delete();
		public Cloud.Directory MakeDir(Cloud.Directory parent, string name) {
			var inf = new DirectoryInfo(Path.Combine(parent.Id, name));
			inf.Create();
			return inf.ToDirectory();
		}
		public File          NewFile(Cloud.Directory parent, string name) {
			var inf = new FileInfo(Path.Combine(parent.Id, name));
			// Create returns an open FileStream. Disposing it at once leaves an empty, closed
			// file.
			inf.Create().Dispose();
			return inf.ToFile();
		}
		async public Task<File>    NewFileAsync(Cloud.Directory parent, string name, Stream content, CancellationToken cancellationToken = default(CancellationToken)) {
			var inf = new FileInfo(Path.Combine(parent.Id, name));
			// Create truncates an existing file, so the new content fully replaces it.
			using(var s = inf.Create())
				await content.CopyToAsync(s, cancellationToken).ConfigureAwait(false);
			return inf.ToFile();
		}

		async public Task    GetFileContentAsync(File meta, Stream content, CancellationToken cancellationToken) {
			using(var file = System.IO.File.OpenRead(meta.Id))
				await file.CopyToAsync(content, cancellationToken);
		}

		async public Task    SetFileContentAsync(File meta, Stream content, CancellationToken cancellationToken) {
			using(var file = System.IO.File.OpenWrite(meta.Id)) {
				// OpenWrite does not truncate. The length is set first so no old trailing bytes
				// outlive shorter content, which needs a stream with a known Length.
				file.SetLength(content.Length);
				await content.CopyToAsync(file, cancellationToken);
			}
		}

		public void          Dispose() {
		}

		public bool          IsMoveSafe(Entry source, IEnumerable<String> uploadingFiles) {
			switch(source) {
				case File f:	return !uploadingFiles.Contains(f.Id);
				// A trailing backslash is added so that "C:\Docs" does not match an upload such as
				// "C:\Docs2\a.txt".
				case Cloud.Directory _:	String id = source.Id; if(!id.EndsWith("\\")) id += "\\"; return !uploadingFiles.Any((f) => f.StartsWith(id));
				default:		throw new InvalidCastException();
			}
		}

	}

}

namespace Meltara.CloudMounter.Cloud.Local
{
	/// <summary>
	/// Converts between FileSystemInfo objects and cloud entries. Ids are FullName, and Created and
	/// Modified are local times.
	/// </summary>
	internal static class FileSystemInfo_ToEntry
	{
		internal static Entry      ToEntry(this FileSystemInfo @this) {
			switch(@this) {
				case FileInfo      f:	return f.ToFile();
				case DirectoryInfo d:	return d.ToDirectory();
			}
			throw new ArgumentException();
		}
		internal static File     ToFile(this FileInfo @this) => new File(@this.FullName, @this.Name, @this.Length) { Created = @this.CreationTime, Modified = @this.LastWriteTime };
		internal static Cloud.Directory ToDirectory(this DirectoryInfo @this) => new Cloud.Directory (@this.FullName, @this.Name   ) { Created = @this.CreationTime, Modified = @this.LastWriteTime };

		internal static FileSystemInfo ToInfo(this Entry @this) {
			switch(@this) {
				case File f:			return f.ToInfo();
				case Cloud.Directory d:	return d.ToInfo();
			}
			throw new ArgumentException();
		}
		internal static FileInfo       ToInfo(this File file) => new FileInfo     (file.Id);
		internal static DirectoryInfo  ToInfo(this Cloud.Directory dir ) => new DirectoryInfo(dir .Id);
	}

}
