/*
 * Keeps local copies of cloud files for the mounted drive, found by cloud id through weak
 * references, so a copy stays listed only while something else still holds it. Download reuses a
 * live copy or starts a detached download into a random file name under Folder, then wraps it in
 * DecryptedFile when a Crypto is given and the name carries an encryption marker, or unwraps it
 * when none is given. All downloads share one cancellation source, which Shutdown cancels.
 * DirectoryContent holds one folder's listing by case-insensitive name, keeps the encryption
 * marker file apart and gives numeric suffixes to duplicate names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Mounter.Crypto;

namespace Meltara.CloudMounter.Mounter
{
	public class FileCache : IFileCache
	{
		public readonly string Folder;
		
		/// <summary>
		/// A collected copy makes TryGet fail, so the next Download starts a fresh download for
		/// that id.
		/// </summary>
		private IDictionary<string, WeakReference<IFile>> files = new Dictionary<string, WeakReference<IFile>>();
		/// <summary>
		/// Linked with each caller's token in DownloadFileDetached, so a download stops on either
		/// Shutdown or the caller's cancellation.
		/// </summary>
		private CancellationTokenSource downloadCanceler = new CancellationTokenSource();
		
		public FileCache(string folder)
		{
			Folder = folder;
		}
		
		public void Shutdown()
		{
			downloadCanceler.Cancel();
			files.Clear();
		}
		
		public IFile Restore(Cloud.File meta, Upload upload)
		{
			// Only the file name of the saved local path is used, rebased into Folder.
			string path = Path.Combine(Folder, Path.GetFileName(upload.local));
			FileInfo info = new FileInfo(path);
			if (!info.Exists)
				return null;
			
			meta.SetFileSize(info.Length);
			// The content is already on disk, so the file gets a task that has already finished.
			return new Mounter.File(path, Task.FromResult(0), true) { Meta = meta };
		}
		
		public IFile Download(Crypto.Crypto crypto, Cloud.File meta, IAsyncCloudFileContentGetter downloader, CancellationToken cancellationToken = default(CancellationToken), string tmpFolder = null)
		{
			IFile file = Get(meta) ?? Put(meta, DownloadFileDetached(meta, downloader, tmpFolder, cancellationToken));
			// A copy that moved with its file still holds the entry of the old place.
			if (file.Meta.Id != meta.Id)
				file.Meta = meta;
			// With a Crypto, a DecryptedFile is returned as is, and a plain copy is wrapped only
			// if its name carries encryption. Without one, a DecryptedFile is unwrapped. In both
			// cases the replacement takes over the cache entry.
			if (crypto != null)
			{
				if (file is DecryptedFile)
					return file;
				else if (meta.OriginalName.GetEncryption() != null)
				{
					file = Decrypt(crypto, file);
					Put(meta, file);
				}
			}
			else
			{
				if (file is DecryptedFile dfile)
				{
					file = Encrypt(crypto, dfile);
					Put(meta, file);
				}
				else
					return file;
			}
			return file;
		}
		
		public IFile CreateEmpty(Crypto.Crypto crypto, Cloud.File meta)
		{
			return Put(meta, CreateEmptyFileDetached(crypto, meta));
		}
		
		public IFile Truncate(Crypto.Crypto crypto, Cloud.File meta, IAsyncCloudFileContentSetter uploader)
		{
			IFile f = Get(meta);
			if (f == null)
				return CreateEmpty(crypto, meta);
			else
			{
				// Empties the remote content and waits for it to finish before the local copy is
				// cut to zero.
				uploader.SetFileContentAsync(meta, Stream.Null, default(CancellationToken)).Wait();
				f.SetFileSize(0);
				return f;
			}
		}
		
		/// <summary>
		/// Returns false when no entry has that id.
		/// </summary>
		public bool Delete(Cloud.File file) => files.Remove(file.Id);
		
		public IFile CreateEmptyFileDetached(Crypto.Crypto crypto, Cloud.File meta)
		{
			string local = MakeLocalPath();
			var file = new Mounter.File(local, CreateFileAsync(local), false) { Meta = meta };
			return crypto != null ? (IFile) new DecryptedFile(crypto, file) : file;
		}
		
		public IFile Get(Cloud.File meta)
		{
			IFile file;
			return TryGet(meta.Id, out file) ? file : null;
		}
		
		bool TryGet(string id, out IFile file)
		{
			file = null;
			// False both when the id is absent and when its file has been collected.
			if (files.TryGetValue(id, out WeakReference<IFile> weak))
				return weak.TryGetTarget(out file);
			else
				return false;
		}
		
		IFile Put(Cloud.File meta, IFile file) => Put(meta.Id, file);
		
		IFile Put(string id, IFile file)
		{
			// Replaces any earlier entry for the id.
			files[id] = new WeakReference<IFile>(file);
			return file;
		}
		
		static Stream CreateFile(string path) =>
		  new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.ReadWrite);
		
		/// <summary>
		/// CreateNew fails if the path already exists, which faults the returned task.
		/// </summary>
		static Task CreateFileAsync(string path) => Task.Run(() => { CreateFile(path).Dispose(); });
		
		public IFile DownloadFileDetached(Cloud.File meta, IAsyncCloudFileContentGetter downloader, string tmpFolder, CancellationToken cancellationToken)
		{
			Task Begin(Stream content)
			{
				return Task.Run(async () => {
					using(var linkedCTSource = CancellationTokenSource.CreateLinkedTokenSource(downloadCanceler.Token, cancellationToken))
					{
						using(content)
						{
							// The target stream is disposed once the download ends, whether it
							// completes, fails or is cancelled.
							await downloader.GetFileContentAsync(meta, content, linkedCTSource.Token).ConfigureAwait(continueOnCapturedContext: false);
							
						}
					}
				});
			}
			
			IFile result = null;
			string local = MakeLocalPath();

			// Three targets: without tmpFolder the content goes to the local path; under 64000
			// bytes it goes to an in-memory buffer sized to the file; otherwise it goes to a
			// random file in tmpFolder.
			if (tmpFolder == null)
			{
				result = new Mounter.File(local, Begin(CreateFile(local)), false);
			}
			else if (meta.GetFileSize() < 64000)
			{
				var temp = new byte[meta.GetFileSize()];
				result =
				  new TempFile(local, Begin(new MemoryStream(temp, writable: true)), temp);
			}
			else
			{
				var path = MakeLocalPath(tmpFolder);
				result = new TempFile(local, Begin(CreateFile(path)), path);
			}
			result.Meta = meta;
			return result;
		}
		
		IFile Decrypt(Crypto.Crypto crypto, IFile file, bool modified = false)
		{
			return new DecryptedFile(crypto, file as Mounter.File);
		}
		
		/// <summary>
		/// Returns the wrapped encrypted file; no data is transformed.
		/// </summary>
		IFile Encrypt(Crypto.Crypto crypto, DecryptedFile file) => file.Encrypted;
		
		/// <summary>
		/// A copied list, so callers can iterate while the cache changes.
		/// </summary>
		IEnumerable<string> IFileCache.Keys => files.Keys.ToList();
		
		static string MakeLocalPath(string folder) => Path.Combine(folder, Path.GetRandomFileName());

		string MakeLocalPath() => MakeLocalPath(Folder);

		void IFileCache.Moved(string oldKey, string newKey)
		{
			// Adds the file under the new key; the old key stays until it is removed.
			if (TryGet(oldKey, out IFile file))
				Put(newKey, file);
		}

		/**
			The way it works now is robust but has O(n) complexity
		*/
		public void Moved(string oldPath, string newPath)
		{
			foreach (WeakReference<IFile> weak in files.Values)
				if (weak.TryGetTarget(out IFile file))
				{
					// A null result leaves the drive path as it is.
					string path = file.DrivePath?.RebasePath(oldPath, newPath);
					if (path != null)
						file.DrivePath = path;
				}
		}

		public void Attach(IList<IFile> attach, IEnumerable<Cloud.File> detach)
		{
			// Removal runs first, so a file whose id is both detached and attached ends up
			// attached.
			foreach (var file in detach)
				files.Remove(file.Id);
			foreach (var file in attach)
				Put(file.Meta, file);
		}
	}
	
	
	sealed class DirectoryContent
	{
		public const string ENCRYPTED_FILE_NAME = ".CMEncrypted";
		static readonly StringComparer Comparer = StringComparer.InvariantCultureIgnoreCase;

		public Cloud.File EncryptionFile;
		IDictionary<string, Entry> impl = new Dictionary<string, Entry>(Comparer);

		public DirectoryContent(DirectoryContent other)
		{
			impl = new Dictionary<string, Entry>(other.impl, Comparer);
			EncryptionFile = other.EncryptionFile;
		}
		
		public DirectoryContent(IEnumerable<Entry> source, Func<Entry.Name, Entry.Name> nameDecryptor)
		{
			// Groups entries by shown name; each SortedSet orders its duplicates by Entry's own
			// ordering, and its first entry keeps the plain name.
			var buffer = new Dictionary<string, SortedSet<Entry>>(source.Count(), Comparer);
			foreach (var e in source)
			{
				// The marker file is left out of the listing; if there are several, the last one
				// seen is kept.
				if (e.GetName().Equals(ENCRYPTED_FILE_NAME, StringComparison.OrdinalIgnoreCase))
					EncryptionFile = e as Cloud.File;
				else
				{
					// A null decryptor keeps the original names.
					e.LocalName = (nameDecryptor ?? (n => n))(e.OriginalName);
					
					if (buffer.TryGetValue(e.GetName(), out var set))
						set.Add(e);
					else
						buffer.Add(e.GetName(), new SortedSet<Entry>() { e });
				}
			}
			
			// process duplicate file names
			foreach(var kv in buffer)
			{
				var duplicates = kv.Value;
				var head = duplicates.First();
				impl[head.GetName()] = head;
				duplicates.Remove(head);
				
				// Later duplicates get " 1", " 2" and so on, skipping any suffixed name that is
				// already a real name in the folder.
				int suffix = 1;
				foreach (var entry in duplicates)
					suffix = AddWithSuffix(entry, buffer.Keys, suffix);
			}
		}
		
		public Entry Get(string name) => impl.TryGetValue(name, out Entry entry) ? entry : null;
		
		public IEnumerable<Entry> GetAll() => impl.Values;
		
		public void Remove(string name) => impl.Remove(name);
		
		public void Add(Entry entry)
		{
			var name = entry.GetName();
			if (impl.ContainsKey(name))
				AddWithSuffix(entry, impl.Keys);
			else
				impl.Add(name, entry);
		}
		
		int AddWithSuffix(Entry entry, ICollection<string> keys, int suffix = 1)
		{
			// Tries suffixes until GetName, which now includes the suffix, is free. It returns the
			// next unused number so the following duplicate goes on from there.
			do { entry.UniqueSuffix = $" {suffix++}"; } while (keys.Contains(entry.GetName()));
			impl[entry.GetName()] = entry;
			return suffix;
		}
	}
}
