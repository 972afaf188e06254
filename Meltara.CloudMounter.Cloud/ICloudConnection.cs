using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Cloud {
	public interface IAsyncCloudFileContentGetter {
		Task GetFileContentAsync(File file, Stream content, CancellationToken cancellationToken = default(CancellationToken));
	}

	public interface IAsyncCloudFileContentSetter {
		Task SetFileContentAsync(File file, Stream content, CancellationToken cancellationToken);
	}

	public interface ICloudFileMover {
		/// <summary>
		/// Whether the entry may be moved while the given files upload.
		/// </summary>
		bool IsMoveSafe(Entry source, IEnumerable<string> uploadingFiles);
	}

	/// <summary>
	/// Keys of the cached local copies of files, which follow the files when they move.
	/// </summary>
	public interface IFileCache {
		IEnumerable<string> Keys { get; }
		void Moved(string oldKey, string newKey);
	}

	public interface ICloudConnection : IDisposable, IAsyncCloudFileContentGetter, IAsyncCloudFileContentSetter, ICloudFileMover {
		BasicOptions BasicOptions { get; }
		IEnumerable<Entry> GetChildren(Directory parent);
		DriveInfo GetDrive();
		Directory GetRootDirectory();
		Directory MakeDir(Directory parent, string name);
		Entry Move(Entry source, Directory destination, string name, IEnumerable<string> uploads, IFileCache fileCache);
		File NewFile(Directory parent, string name);
		Task<File> NewFileAsync(Directory parent, string name, Stream content, CancellationToken cancellationToken = default(CancellationToken));
		void Remove(Entry source);
		Entry Get(string id);
	}
}
