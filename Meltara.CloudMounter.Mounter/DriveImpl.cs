/*
 * Serves the Dokan file-system calls for a mounted cloud drive. Paths resolve to cloud entries
 * through cached directory listings, and reads and writes go through local copies held in a
 * FileCache. A folder that holds the encryption file stays locked until Unlock adds a
 * FolderEncryption to `encryptions`; after that, listings under it drop ".mountencr" suffixes or
 * decode ".mountencr2" names, and new entries get the same suffixes. Modified files are uploaded
 * on close, and the pending list is saved to uploads.json so Mounted can resume it. Locks on
 * directoryContentCache, cachedFiles and pendingUploads guard the shared state.
 */
using DokanNet;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Dokan;
using Meltara.CloudMounter.Mounter.Crypto;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Directory = Meltara.CloudMounter.Cloud.Directory;
using File = Meltara.CloudMounter.Cloud.File;
using DriveInfo = Meltara.CloudMounter.Cloud.DriveInfo;

namespace Meltara.CloudMounter.Mounter
{
	internal sealed class DriveImpl : Crypto.IFolderAPI, IDisposable
	{
		readonly string uploadsFolder;
		readonly string downloadsFolder;
		/// <summary>
		/// Maps a folder path to its active encryption; a key being present means that folder is
		/// unlocked. GetEncryption reads it without taking a lock.
		/// </summary>
		IDictionary<string, FolderEncryption> encryptions = new ConcurrentDictionary<string, FolderEncryption>();
		readonly ILog logger;
		readonly ICloudConnection cloud;
		/// <summary>
		/// Maps each Upload record to the file being uploaded. Records loaded from disk have a null
		/// value until Mounted restores them. Access is guarded by locking this dictionary.
		/// </summary>
		Dictionary<Upload, IFile> pendingUploads = new Dictionary<Upload, IFile>();

		/// <summary>
		/// Drive info is refetched after 45 seconds and the root directory after one hour.
		/// </summary>
		Cached<DriveInfo> driveInfo;
		Cached<Directory> rootDirectory;
		/// <summary>
		/// Listings are keyed by drive path and expire after the TTL from the basic options.
		/// </summary>
		Cache<DirectoryContent> directoryContentCache;
		/// <summary>
		/// Holds the local copies of opened files. It is rooted in the uploads folder, so an
		/// unfinished upload's data survives until Dispose decides to remove that folder.
		/// </summary>
		FileCache cachedFiles;

		/// <summary>
		/// Completed by Mounted and by Unmounted.
		/// </summary>
		TaskCompletionSource<DriveImpl> mountCompleted;
		TaskCompletionSource<bool> unmountCompleted;

		/// <summary>
		/// Dokan's open/create entry point. The root and existing directories go to
		/// ResolveDirectoryAccess. For a missing file, modes that need an existing file report not
		/// found, and the other modes create it. For an existing file, the mode picks between open,
		/// truncate and collision. For example, FileMode.Create on an existing file truncates it.
		/// </summary>
		public NtStatus CreateFile(string path, FileMode mode, DokanNet.FileAccess access, DokanFileInfo info, bool deleteOnClose)
		{
			if (string.IsNullOrEmpty(path))
			{
				return NtStatus.ObjectNameInvalid;
			}
			else if (path == @"\")
			{
				return ResolveDirectoryAccess(mode, access, info);
			}

			// Returns null when the parent listing has no entry with this name.
			var fileOrDirectory = ResolveMeta(path);
			if (fileOrDirectory is Directory)
			{
				return ResolveDirectoryAccess(mode, access, info);
			}

			// Nearest unlocked ancestor-or-self, or null when the path is not under an unlocked
			// folder.
			var encryption = GetEncryption(path);
			var fileMeta = fileOrDirectory as Cloud.File;
			if (fileMeta == null)
			{
				switch (mode)
				{
					case FileMode.Open:
					case FileMode.Truncate:
					case FileMode.Append:
						return NtStatus.ObjectNameNotFound;

					case FileMode.CreateNew:
					case FileMode.Create:
					case FileMode.OpenOrCreate:
						return Create(path, mode, access, info, deleteOnClose, encryption);
				}
			}
			else
			{
				switch (mode)
				{
					case FileMode.Open:
					case FileMode.OpenOrCreate:
					case FileMode.Append:
						return Open(path, mode, access, info, deleteOnClose, encryption, fileMeta);

					case FileMode.Create:
					case FileMode.Truncate:
						return Truncate(path, info, fileMeta);

					case FileMode.CreateNew:
						return NtStatus.ObjectNameCollision;
				}
			}
			// FileMode has exactly the six named values handled above, so this is reached only for
			// some other numeric value.
			return NtStatus.NotImplemented;
		}

		/// <summary>
		/// Refuses with InvalidPasswordException if the folder or any folder below it already holds
		/// an encryption file. It then optionally rewrites the contents, writes the signature file,
		/// and registers the encryption, so the folder ends up unlocked.
		/// </summary>
		public async Task EncryptAsync(string folder, string password, string hint, bool encryptFiles, bool encryptNames, CancellationToken cancellationToken, IProgress<Crypto.Progress> contentEncryptionProgress)
		{
			var crypto = new Crypto.Crypto(password);

			// Depth-first search that returns the first encryption file found, checking each
			// directory's own listing before its subdirectories.
			Cloud.File FindEncryptionFileInTree(string directory)
			{
				var files = GetDirectoryContentForPath(directory);
				if (files.EncryptionFile != null)
				{
					return files.EncryptionFile;
				}

				return files.GetAll().OfType<Directory>().Select(e => FindEncryptionFileInTree(DrivePath.Combine(directory, e.GetName()))).Where(e => e != null).FirstOrDefault();
			}

			var encryption = new FolderEncryption {
				crypto = crypto,
				encryptNames = encryptNames
			};

			if (FindEncryptionFileInTree(folder) != null)
				throw new InvalidPasswordException();
			// A null directory name tells Convert to keep the directory and convert its files in
			// place. File names always change: "a.txt" becomes "a.txt.mountencr", or its encoded
			// form plus ".mountencr2" when names are encrypted.
			if (encryptFiles)
				await ConvertAsync(folder, contentEncryptionProgress, name => encryptNames ? Crypto_Helpers.EncodeName(crypto, name.stem + name.ext) + ".mountencr2" : null, name => {
					var nameStr = name.stem + name.ext;
					return !encryptNames
						? nameStr + ".mountencr"
						: Crypto_Helpers.EncodeName(crypto, nameStr) + ".mountencr2";
				}, (sourceMeta, destMeta) => ConvertFile(sourceMeta, null, destMeta, crypto, cancellationToken)).ConfigureAwait(false);

			// The signature records the hint and the name-encryption flag, and it is disposed once
			// it has been written as the folder's encryption file.
			using (var signature = crypto.MakeSignature(hint, encryptNames))
			{
				await cloud.NewFileAsync(ResolveDirectory(folder), DirectoryContent.ENCRYPTED_FILE_NAME, signature).ConfigureAwait(false);
			}

			// Registered only after conversion, so listings read during Convert show raw cloud
			// names.
			encryptions[folder] = encryption;
		}

		/// <summary>
		/// Needs an encryption file in the folder itself, not in an ancestor. Files whose extension
		/// is neither suffix map to null and are left untouched. The encryption file and the
		/// registered encryption are removed only after conversion succeeds.
		/// </summary>
		public async Task DecryptAsync(string folder, string password, CancellationToken cancellationToken, IProgress<Crypto.Progress> contentDecryptionProgress = null)
		{
			var decryptCrypto = new Crypto.Crypto(password);
			var existingEncryption = GetDirectoryContentForPath(folder).EncryptionFile;
			if (existingEncryption == null)
				throw new InvalidPasswordException();

			await ConvertAsync(folder, contentDecryptionProgress,
				name =>
				{
					// This might not work if the directory name ends with ".mountencr2",
					// but file can still be successfully decrypted if it ends with ".mountencr".
					return name.ext == ".mountencr2"
						? Crypto_Helpers.DecodeName(decryptCrypto, name.stem)
						: null;
				},
				name =>
				{
					// A ".mountencr" file keeps its stem, so "a.txt.mountencr" becomes "a.txt".
					switch (name.ext)
					{
						case ".mountencr":
							return name.stem;

						case ".mountencr2":
							return Crypto_Helpers.DecodeName(decryptCrypto, name.stem);

						default:
							return null;
					}
				},
				(sourceMeta, destMeta) => ConvertFile(sourceMeta, decryptCrypto, destMeta, null, cancellationToken)
			).ConfigureAwait(false);

			cloud.Remove(existingEncryption);
			encryptions.Remove(folder);
		}

		/// <summary>
		/// Reads the source through the cache, decrypting with sourceCrypto (null means plain),
		/// into a detached empty file that encrypts with destCrypto (null means plain). Data is
		/// copied in 64 KiB chunks, and a short read ends the loop. For a 150000-byte file the
		/// reads return 65536, 65536 and 18928, and the last chunk is trimmed and written at offset
		/// 131072.
		/// </summary>
		IFile ConvertFile(Cloud.File sourceMeta, Crypto.Crypto sourceCrypto, Cloud.File destMeta, Crypto.Crypto destCrypto, CancellationToken cancellationToken)
		{
			var sourceFile = cachedFiles.Download(sourceCrypto, sourceMeta, cloud, cancellationToken);
			var destFile = cachedFiles.CreateEmptyFileDetached(destCrypto, destMeta);

			byte[] fileBuf = new byte[1024 * 64];
			long offset = 0;
			int length;
			while (true)
			{
				length = sourceFile.Read(fileBuf, offset);
				if (length == fileBuf.Length)
				{
					destFile.Write(fileBuf, offset);
					offset += length;
				}
				else break;
			}
			// Trims the buffer so the final write carries only the bytes actually read; a
			// zero-length read gives an empty write.
			Array.Resize(ref fileBuf, length);
			destFile.Write(fileBuf, offset);

			return destFile;
		}

		/// <summary>
		/// Runs the synchronous conversion on a thread-pool thread so the awaiting caller is not
		/// blocked.
		/// </summary>
		Task ConvertAsync(string folder, IProgress<Crypto.Progress> progressReporter, Func<Cloud.Entry.Name, string> dirName, Func<Cloud.Entry.Name, string> fileName, Func<Cloud.File, Cloud.File, IFile> convertFile)
		{
			return Task.Run(() => this.Convert(folder, progressReporter, dirName, fileName, convertFile));
		}

		/// <summary>
		/// Walks the folder tree and creates a renamed, converted copy of each selected entry,
		/// recording old and new entries. If anything throws, only the new entries are removed and
		/// the originals stay. On success the old entries are removed, the converted files are
		/// attached to the cache and uploaded, and the cached listings under the folder are
		/// dropped.
		/// </summary>
		void Convert(string folder, IProgress<Crypto.Progress> progressReporter, Func<Cloud.Entry.Name, string> dirName, Func<Cloud.Entry.Name, string> fileName, Func<Cloud.File, Cloud.File, IFile> convertFile)
		{
			var progress = new Crypto.Progress();

			var oldEntries = new List<Entry>();
			var newEntries = new List<Entry>();
			var detachedFiles = new List<IFile>();

			void ConvertRec(string directory, Directory targetParent)
			{
				void ConvertFile(Cloud.File file)
				{
					// A null name means the file is skipped and stays as it is.
					var newFileName = fileName(file.OriginalName);
					if (newFileName == null)
						return;
					// The cloud entry is created empty here; its content is uploaded only after
					// the whole tree has converted.
					var newFile = cloud.NewFile(targetParent, newFileName);
					newEntries.Add(newFile);
					detachedFiles.Add(convertFile(file, newFile));
					oldEntries.Add(file);
				}

				void ConvertDir(Directory dir)
				{
					// When the name is unchanged, the converted files are created beside the
					// originals in the same directory, and that directory is kept.
					Directory dest = dir;
					var newDirectoryName = dirName(dir.OriginalName);
					if (newDirectoryName != null)
					{
						dest = cloud.MakeDir(targetParent, newDirectoryName);
						newEntries.Add(dest);
					}
					ConvertRec(DrivePath.Combine(directory, dir.GetName()), dest);
					// Added after the recursion, so its children come before it in oldEntries and
					// are removed first.
					if (newDirectoryName != null)
						oldEntries.Add(dir);
				}

				var content = this.GetDirectoryContentForPath(directory);
				// The total grows as each directory is reached, so the reported progress covers
				// only what has been seen so far.
				progress.AddFiles(content.GetAll().Count());
				progressReporter?.Report(progress);

				foreach (var entry in content.GetAll())
				{
					progress.StartFileProcessing(entry.GetName());
					progressReporter?.Report(progress);

					switch (entry)
					{
						case Cloud.File f:
							ConvertFile(f);
							break;

						case Directory d:
							ConvertDir(d);
							break;
					}

					progress.EndFileProcessing();
					progressReporter?.Report(progress);
				}
			}

			void Rollback()
			{
				foreach (var item in newEntries)
					cloud.Remove(item);
			}

			try
			{
				ConvertRec(folder, ResolveDirectory(folder));
			}
			catch (Exception e)
			{
				logger.Warn(e is TaskCanceledException ? "encrypt or decrypt cancelled." : "encrypt or decrypt failed", e);
				Rollback();
				throw;
			}

			// Originals are removed only after every entry converted without error.
			foreach (var item in oldEntries)
				cloud.Remove(item);

			cachedFiles.Attach(detachedFiles, oldEntries.OfType<Cloud.File>());

			// Each record carries the local file name, the drive path and the new entry's remote
			// id, so the upload can be resumed after a restart.
			foreach (var file in detachedFiles)
				StartUpload(file, () => new Upload(Path.GetFileName(file.LocalPath), file.DrivePath, file.Meta.Id));

			ReloadDirectoryContentCache(folder);
		}

		/// <summary>
		/// For the root, every listing is cleared. Otherwise the path and its descendants are
		/// forgotten: "\a" drops "\a" and "\a\b" but not "\ab". The keys are copied with ToList
		/// before Forget changes the cache.
		/// </summary>
		void ReloadDirectoryContentCache(string path)
		{
			lock (directoryContentCache)
			{
				if (path == @"\")
				{
					directoryContentCache.Clear();
					return;
				}
				directoryContentCache.Forget(path);
				foreach (var key in directoryContentCache.Keys.Where(k => k.StartsWith(path + @"\")).ToList())
					directoryContentCache.Forget(key);
			}
		}

		/// <summary>
		/// Returns, as a byte, Unlocked if the folder has a registered encryption, and Locked if
		/// the folder itself holds an encryption file. NoMenu means an ancestor is encrypted or
		/// unlocked; Decrypted means none is.
		/// </summary>
		public byte GetState(string folder)
		{
			lock (directoryContentCache)
			{
				if (encryptions.TryGetValue(folder, out FolderEncryption _))
					return (byte)FolderState.Unlocked;

				if (GetDirectoryContentForPath(folder).EncryptionFile != null)
					return (byte)FolderState.Locked;

				// Walks up to the root; DrivePath.GetDirectoryName returns null at the root, which ends
				// the loop.
				var current = folder;
				while (!String.IsNullOrEmpty(current))
				{
					if (encryptions.ContainsKey(current) || GetDirectoryContentForPath(current).EncryptionFile != null)
						return (byte)FolderState.NoMenu;
					current = DrivePath.GetDirectoryName(current);
				}

				return (byte)FolderState.Decrypted;
			}
		}

		/// <summary>
		/// Throws NotEncrypted if the folder has no encryption file and Locked if it is not
		/// unlocked. The listings are reloaded so the raw cloud names show again.
		/// </summary>
		public void Lock(string folder)
		{
			lock (directoryContentCache)
			{
				var content = GetDirectoryContentForPath(folder);
				if (content.EncryptionFile == null)
					throw new InvalidFolderException.NotEncrypted();
				if (!encryptions.Remove(folder))
					throw new InvalidFolderException.Locked();
				ReloadDirectoryContentCache(folder);
			}
		}

		/// <summary>
		/// Only logs a warning when the data is shorter than Hint_Offset; it does not throw.
		/// </summary>
		void CheckCMEncrypted(Stream s, string folder)
		{
			if (s.Length < Crypto.Crypto.Hint_Offset)
				logger?.Warn($"Encryption metadata for '{folder}' are broken!");
		}

		/// <summary>
		/// Blocks on reading the encryption file, then lets the verifier decide from its contents,
		/// using this crypto, whether names are encrypted.
		/// </summary>
		bool AreFilenamesEncrypted(string folder, Crypto.Crypto crypto)
		{
			using (var mem = new MemoryStream())
			{
				ReadEncryptionFileAsync(folder, mem).Wait();
				CheckCMEncrypted(mem, folder);
				var verifier = new Crypto.PasswordVerifier(mem.ToArray());
				return verifier.AreFilenamesEncrypted(crypto);
			}
		}

		/// <summary>
		/// The crypto is built outside the lock. The name-encryption flag comes from the folder's
		/// encryption file, and the reload makes the listings show decoded names.
		/// </summary>
		public void Unlock(string folder, string password)
		{
			var crypto = new Crypto.Crypto(password);
			lock (directoryContentCache)
			{
				encryptions[folder] = new FolderEncryption { crypto = crypto, encryptNames = AreFilenamesEncrypted(folder, crypto) };
				ReloadDirectoryContentCache(folder);
			}
		}

		/// <summary>
		/// Looks only at the folder's own listing, not its ancestors, and throws NotEncrypted when
		/// it has no encryption file.
		/// </summary>
		Task ReadEncryptionFileAsync(string folder, Stream destination)
		{
			var ef = GetDirectoryContentForPath(folder).EncryptionFile;
			if (ef == null)
				throw new InvalidFolderException.NotEncrypted();
			return cloud.GetFileContentAsync(ef, destination);
		}

		public async Task<Crypto.PasswordVerifier> GetPasswordVerifierAsync(string folder)
		{
			using (var content = new MemoryStream())
			{
				await ReadEncryptionFileAsync(folder, content);
				CheckCMEncrypted(content, folder);
				return new Crypto.PasswordVerifier(content.ToArray());
			}
		}

		/// <summary>
		/// Does nothing when the handle carries no file.
		/// </summary>
		public void SetFileSize(DokanFileInfo info, long size)
		{
			var file = info.GetFile();
			file?.SetFileSize(size);
		}

		/// <summary>
		/// Throws ObjectPathNotFound when the handle has no file, and reports the whole buffer as
		/// written.
		/// </summary>
		public int WriteFile(string path, byte[] buffer, long offset, DokanFileInfo info)
		{
			logger.Info($"Writing [{offset},+{buffer.Length}) to {path}: {info.Context}");
			var file = info.GetFile();
			if (file == null)
				throw new OperationException { error = NtStatus.ObjectPathNotFound };
			file.Write(buffer, offset);
			return buffer.Length;
		}

		public int ReadFile(string path, byte[] buffer, long offset, DokanFileInfo info)
		{
			logger.Info($"Reading at {offset} from {info.Context}");
			var file = info.GetFile();
			if (file == null)
				throw new OperationException { error = NtStatus.ObjectPathNotFound };
			return file.Read(buffer, offset);
		}

		/// <summary>
		/// uploads.json sits in the uploads folder from the basic options; the mode decides whether
		/// it is created or must exist.
		/// </summary>
		FileStream OpenUploadsConfig(FileMode mode)
		{
			return new FileStream(Path.Combine(cloud.BasicOptions.GetUploadsFolder(), "uploads.json"), mode);
		}

		static XmlObjectSerializer GetSerializer()
		{
			return new DataContractJsonSerializer(typeof(Uploads));
		}

		/// <summary>
		/// Saves a snapshot of the pending records. An empty list does not recreate a missing
		/// uploads folder. FileMode.Create overwrites any earlier file.
		/// </summary>
		public void SaveUploads()
		{
			lock (pendingUploads)
			{
				var uploads = new Uploads(pendingUploads.Keys);
				if (uploads.Count == 0 && !System.IO.Directory.Exists(uploadsFolder))
					return;
				logger?.Info($"Saving pending uploads {uploads}");
				System.IO.Directory.CreateDirectory(uploadsFolder);
				using (var output = OpenUploadsConfig(FileMode.Create))
					GetSerializer().WriteObject(output, uploads);
			}
		}

		/// <summary>
		/// The file gets a callback that builds the record and registers the file under it, and a
		/// completion callback that removes the record and saves the list. The list is also saved
		/// once right away.
		/// </summary>
		void StartUpload(IFile file, Func<Upload> factory)
		{
			file.StartUpload(cloud, () => { var u = factory(); lock (pendingUploads) { pendingUploads[u] = file; } return u; }, upload =>
			{
				lock (pendingUploads)
					pendingUploads.Remove(upload);
				SaveUploads();
				logger.Info($"Sucessfuly uploaded file at path {upload.path} as {file.Meta}");
			});
			SaveUploads();
		}

		/// <summary>
		/// A missing file quietly gives an empty list; any other error is logged and also gives an
		/// empty list.
		/// </summary>
		Uploads LoadUploads()
		{
			try
			{
				using (var input = OpenUploadsConfig(FileMode.Open))
					return (Uploads)GetSerializer().ReadObject(input);
			}
			catch (FileNotFoundException)
			{ }
			catch (Exception e)
			{
				logger.Error("Failed to load pending uploads list.", e);
			}
			return new Uploads();
		}

		/// <summary>
		/// Deleting the root is refused as DirectoryNotEmpty, as is any directory with entries.
		/// Only the deleted directory's own listing is forgotten; DeleteEntry updates the parent's
		/// listing.
		/// </summary>
		public void DeleteDirectory(string path)
		{
			if (path == @"\")
			{
				throw new OperationException { error = NtStatus.DirectoryNotEmpty };
			}

			var content = GetDirectoryContent(path);

			logger.Debug(content.ToShortString("Directory content before deleting: "));

			if (content.Any())
			{
				throw new OperationException { error = NtStatus.DirectoryNotEmpty };
			}

			DeleteEntry(path, ResolveDirectory(path));

			lock (directoryContentCache)
			{
				directoryContentCache.Forget(path);
			}
		}

		/// <summary>
		/// ResolveFile throws ObjectNameNotFound for a missing path. The local copy is dropped
		/// before the cloud entry is removed.
		/// </summary>
		public void DeleteFile(string path)
		{
			var meta = ResolveFile(path);
			lock (cachedFiles)
			{
				cachedFiles.Delete(meta);
			}
			DeleteEntry(path, meta);
		}

		/// <summary>
		/// A null entry is ignored. The parent listing is updated in place when it is cached, not
		/// reloaded.
		/// </summary>
		void DeleteEntry(string path, Entry entry)
		{
			logger.Debug($"DeleteEntry: {path} {entry}");
			if (entry != null)
			{
				cloud.Remove(entry);
				lock (directoryContentCache)
				{
					var parent = directoryContentCache.Get(DrivePath.GetDirectoryName(path));
					if (parent != null)
						parent.Remove(DrivePath.GetFileName(path));
				}
			}
		}

		/// <summary>
		/// Creates the local folders and merges saved uploads with deprecatedUploads. The
		/// deprecated list is cleared and the merged list saved, so those records are held only in
		/// uploads.json from then on.
		/// </summary>
		public DriveImpl(ICloudConnection cloud, TaskCompletionSource<DriveImpl> mountCompleted, TaskCompletionSource<bool> unmountCompleted, Uploads deprecatedUploads = null)
		{
			this.downloadsFolder = cloud.BasicOptions.GetDownloadsFolder();
			this.uploadsFolder = cloud.BasicOptions.GetUploadsFolder();
			System.IO.Directory.CreateDirectory(downloadsFolder);
			System.IO.Directory.CreateDirectory(uploadsFolder);

			this.cloud = cloud;
			this.mountCompleted = mountCompleted;
			this.unmountCompleted = unmountCompleted;

			this.logger = cloud.GetLogger();
			this.cachedFiles = new FileCache(this.uploadsFolder);

			void AppendUploads(Uploads uploads)
			{
				// Records are matched by local file name. Saved records are added first, so they
				// win over deprecated ones with the same local name.
				foreach (var upload in uploads)
					if (!pendingUploads.Keys.Any(u => u.local == upload.local))
						pendingUploads[upload] = null;
			}

			AppendUploads(LoadUploads());

			if (deprecatedUploads?.Count > 0)
			{
				AppendUploads(deprecatedUploads);
				deprecatedUploads.Clear();
				SaveUploads();
			}

			this.driveInfo = new Cached<DriveInfo>(TimeSpan.FromSeconds(45), cloud.GetDrive);
			this.rootDirectory = new Cached<Directory>(TimeSpan.FromHours(1), cloud.GetRootDirectory);
			this.directoryContentCache = new Cache<DirectoryContent>(cloud.BasicOptions.TTL);
		}

		/// <summary>
		/// Closes the cloud connection and deletes the downloads folder. The uploads folder is
		/// deleted only when nothing is pending, which keeps the local data of unfinished uploads.
		/// IOException is logged, and other exceptions propagate.
		/// </summary>
		public void Dispose()
		{
			void Clean(string folder)
			{
				try
				{
					logger.Info($"Cleaning {folder}");
					System.IO.Directory.Delete(folder, true);
				}
				catch (IOException e)
				{
					logger.Warn($"Failed to clean up {folder}", e);
				}
			}

			cloud?.Dispose();
			Clean(downloadsFolder);
			lock (pendingUploads)
				if (pendingUploads.Count == 0)
					Clean(uploadsFolder);
			cachedFiles.Shutdown();
		}

		public DriveInfo GetDriveInfo()
		{
			return driveInfo.Get();
		}

		// Called when last handle to file is closed.
		public void CloseFile(string path, DokanFileInfo info)
		{
			// Only a file marked Modified is uploaded; a handle with no file, or an unmodified
			// one, does nothing.
			var file = info.GetFile();
			if (file != null)
			{
				logger.Info($"File {path} aka {file} closed.");
				if (file.Modified)
				{
					StartUpload(file, () => new Upload(Path.GetFileName(file.LocalPath), path, file.Meta.Id));
				}
			}
		}

		/// <summary>
		/// Returns a list with no entries, or with exactly one.
		/// </summary>
		public IList<FileInformation> FindEntry(string path, string file)
		{
			lock (directoryContentCache)
			{
				List<FileInformation> result = new List<FileInformation>();
				var entry = GetDirectoryContentForPath(path).Get(file);
				if (entry != null)
				{
					lock (cachedFiles)
						result.Add(GetEntryInfo(entry));
				}
				return result;
			}
		}

		public IList<FileInformation> GetDirectoryContent(string path)
		{
			lock (directoryContentCache)
				lock (cachedFiles)
					return GetDirectoryContentForPath(path).GetAll().Select(GetEntryInfo).ToList();
		}

		/// <summary>
		/// For a file that has an open local copy, the length comes from that copy's metadata, so
		/// unuploaded writes show the new size.
		/// </summary>
		FileInformation GetEntryInfo(Entry e)
		{
			var info = e.ToDokanFile();
			if (e is Cloud.File fEntry && cachedFiles.Get(fEntry) is IFile openedFile)
				info.Length = openedFile.Meta.GetFileSize();
			return info;
		}

		/// <summary>
		/// On a cache miss the listing is built from the cloud's children. The display names are
		/// mapped only when an unlocked folder covers the path: "report.pdf.mountencr" is shown as
		/// "report.pdf", and a ".mountencr2" stem is decoded.
		/// </summary>
		DirectoryContent GetDirectoryContentForPath(string path)
		{
			lock (directoryContentCache)
				return directoryContentCache.Get(path, () => {
					var dir = ResolveDirectory(path);
					var encryption = GetEncryption(path);

					var content = new DirectoryContent(cloud.GetChildren(dir), name => {
						if (encryption.HasValue) {
							switch (name.ext) {
								case ".mountencr":
									return Entry.Name.Split(name.stem);

								case ".mountencr2":
									return Entry.Name.Split(Crypto_Helpers.DecodeName(encryption.Value.crypto, name.stem));
							}
						}
						return name;
					});

					var logLevel = log4net.Core.Level.Trace;
					if (logger.Logger.IsEnabledFor(logLevel))
					{
						var infos = content.GetAll().Select(c => c.ToDokanFile()).ToShortString("");
						logger.Logger.Log(null, logLevel, $"Directory refreshed: {path}: {infos}", null);
					}

					return content;
				});
		}

		// Find encryption profile through path
		FolderEncryption? GetEncryption(string path)
		{
			while (!String.IsNullOrEmpty(path))
			{
				if (encryptions.TryGetValue(path, out var encryption))
				{
					return encryption;
				}
				path = DrivePath.GetDirectoryName(path);
			}
			return null;
		}

		// Find file that describes whether a folder is encrypted or not
		Cloud.File GetEncryptionFile(string path)
		{
			lock (directoryContentCache)
			{
				while (path != "")
				{
					var files = GetDirectoryContentForPath(path);
					if (files.EncryptionFile != null)
					{
						return files.EncryptionFile;
					}
					path = DrivePath.GetDirectoryName(path);
				}
			}
			return null;
		}

		/// <summary>
		/// The root has no parent listing, so it is fetched directly. A missing path, or one that
		/// names a file, throws ObjectPathNotFound.
		/// </summary>
		Directory ResolveDirectory(string path)
		{
			if (path == @"\")
			{
				return cloud.GetRootDirectory();
			}
			var directory = ResolveMeta(path) as Directory;
			if (directory == null)
			{
				throw new OperationException { error = NtStatus.ObjectPathNotFound };
			}
			return directory;
		}

		Cloud.File ResolveFile(string path)
		{
			var file = ResolveMeta(path) as Cloud.File;
			if (file == null)
			{
				throw new OperationException() { error = NtStatus.ObjectNameNotFound };
			}
			return file;
		}

		/// <summary>
		/// The path must have a parent; looking it up loads and caches the parent's listing as a
		/// side effect.
		/// </summary>
		Entry ResolveMeta(string path)
		{
			lock (directoryContentCache)
				return GetDirectoryContentForPath(DrivePath.GetDirectoryName(path)).Get(DrivePath.GetFileName(path));
		}

		/// <summary>
		/// Reports success after a warning; nothing is flushed here.
		/// </summary>
		public NtStatus FlushFileBuffers(string path, DokanFileInfo info)
		{
			return WarnNotImplemented();
		}

		public FileInformation GetFileInformation(string path)
		{
			if (path == @"\")
			{
				return rootDirectory.Get().ToDokanFile();
			}

			var metaObject = ResolveMeta(path);
			if (metaObject == null)
			{
				throw new OperationException { error = NtStatus.ObjectNameNotFound };
			}

			return GetEntryInfo(metaObject);
		}

		/// <summary>
		/// Signals the mount, then tries to resume each saved upload: the remote file is looked up
		/// by id, its local copy is restored, and the upload restarts. A failure or a null restore
		/// drops the record with a warning. The loop walks a snapshot because it removes records,
		/// and StartUpload can re-enter the locks because C# locks are reentrant.
		/// </summary>
		public void Mounted()
		{
			mountCompleted.SetResult(this);

			lock (cachedFiles)
			{
				lock (pendingUploads)
				{
					var restoredUploads = new Uploads(pendingUploads.Keys);

					logger.Info($"Restoring {restoredUploads.Count} uploads");

					foreach (var upload in restoredUploads)
					{
						logger.Debug(upload);

						Exception exception = null;
						try
						{
							// Casting with as gives null when the id resolves to something other
							// than a file.
							var restoredUpload = cachedFiles.Restore(cloud.Get(upload.remote) as Cloud.File, upload);
							if (restoredUpload != null)
							{
								StartUpload(restoredUpload, () => upload);
								continue;
							}
						}
						catch (Exception e)
						{
							exception = e;
						}

						pendingUploads.Remove(upload);
						logger.Warn($"Upload <{upload}> was lost", exception);
					}
				}
			}
		}

		/// <summary>
		/// Returns ObjectPathNotFound when the source is missing. The listings of both parents are
		/// patched in place rather than reloaded.
		/// </summary>
		public NtStatus MoveFile(string oldPath, string newPath)
		{
			logger.Info($"Moving {oldPath} -> {newPath}");

			var newDirectoryPath = DrivePath.GetDirectoryName(newPath);
			var newFileName = DrivePath.GetFileName(newPath);
			var oldDirectoryPath = DrivePath.GetDirectoryName(oldPath);
			var oldFileName = DrivePath.GetFileName(oldPath);

			var oldEntry = ResolveMeta(oldPath);
			if (oldEntry == null)
			{
				return NtStatus.ObjectPathNotFound;
			}

			var newDirectory = ResolveDirectory(newDirectoryPath);
			if (newDirectory == null)
			{
				return NtStatus.ObjectPathNotFound;
			}

			// Inside one unlocked encrypted folder the cloud name follows Create's rule, so the moved
			// entry stays recognised as encrypted.
			var cloudName = newFileName;
			var encryption = GetEncryption(newPath);
			if (encryption.HasValue && encryption.Value.crypto == GetEncryption(oldPath)?.crypto)
			{
				if (encryption.Value.encryptNames)
					cloudName = $"{Crypto_Helpers.EncodeName(encryption.Value.crypto, newFileName)}.mountencr2";
				else if (oldEntry is Cloud.File)
					cloudName += ".mountencr";
			}

			Entry newEntry;
			lock (pendingUploads)
			lock (cachedFiles)
			{
				// The move is given the remote ids of pending uploads and the cache.
				newEntry = cloud.Move(oldEntry, newDirectory, cloudName, pendingUploads.Keys.Select(u => u.remote), cachedFiles);
				cachedFiles.Moved(oldPath, newPath);
			}
			// Keeps the display name when the cloud name carries a suffix or an encoded name. For
			// example, a move into an unlocked folder without name encryption stores
			// "x.txt.mountencr" and shows "x.txt".
			if (cloudName != newFileName)
				newEntry.LocalName = Entry.Name.Split(newFileName);

			lock (directoryContentCache)
			{
				// A moved directory's listings are read again under the new path, since the
				// entries' ids can change with the move (a Local id is the path).
				ReloadDirectoryContentCache(oldPath);

				directoryContentCache.Get(oldDirectoryPath)?.Remove(oldFileName);
				directoryContentCache.Get(newDirectoryPath)?.Add(newEntry);
			}

			return NtStatus.Success;
		}

		/// <summary>
		/// The caller's member name fills the parameter, and the result is always Success.
		/// </summary>
		NtStatus WarnNotImplemented([CallerMemberName] string name = "")
		{
			logger?.Warn($"{name} not implemented");
			return NtStatus.Success;
		}

		/// <summary>
		/// Cancels the uploads in progress, saves the list, shuts down the cache, then signals
		/// unmount completion.
		/// </summary>
		public void Unmounted()
		{
			lock (pendingUploads)
			{
				// Cancelled uploads are saved and kept in the list, so Dispose keeps their local
				// copies and they are resumed on the next mount.
				foreach (var upload in pendingUploads.Values)
				{
					upload.CancelUpload();
				}
				SaveUploads();
			}

			cachedFiles.Shutdown();
			unmountCompleted.SetResult(true);
		}

		/// <summary>
		/// Cancels the running uploads and returns the unfinished ones; they stay pending.
		/// </summary>
		public Uploads StopUploads()
		{
			lock (pendingUploads)
			{
				// Null values are records not yet restored; the null check skips them.
				foreach (var file in pendingUploads.Values)
					file?.CancelUpload();
				SaveUploads();
				return new Uploads(pendingUploads.Keys);
			}
		}

		/// <summary>
		/// Any mode other than Open, OpenOrCreate included, is reported as a collision; a plain
		/// open marks the handle as a directory.
		/// </summary>
		private NtStatus ResolveDirectoryAccess(FileMode mode, DokanNet.FileAccess access, DokanFileInfo info)
		{
			if (mode != FileMode.Open)
			{
				return NtStatus.ObjectNameCollision;
			}
			info.IsDirectory = true;
			return NtStatus.Success;
		}

		/// <summary>
		/// Under name encryption the cloud name is the encoded name plus ".mountencr2". Under
		/// content-only encryption, files (but not directories) get ".mountencr" added. In both
		/// cases LocalName keeps the typed name. A new file's handle gets an empty local copy that
		/// encrypts with the folder's crypto.
		/// </summary>
		private NtStatus Create(string path, FileMode mode, DokanNet.FileAccess access, DokanFileInfo info, bool deleteOnClose, FolderEncryption? encryption)
		{
			logger.Info($"Creating {path}");
			string directoryPath = DrivePath.GetDirectoryName(path);
			var parentDir = ResolveDirectory(directoryPath);
			string newName = DrivePath.GetFileName(path);

			string localName = null;

			if (encryption?.encryptNames == true)
			{
				localName = newName;
				newName = $"{Crypto_Helpers.EncodeName(encryption.Value.crypto, newName)}.mountencr2";
			}

			// Dokan sets IsDirectory when the caller asks for a directory.
			var created = info.IsDirectory
				? (entry: (Entry)cloud.MakeDir(parentDir, newName), type: "folder")
				: (entry: CreateFile(), type: "file");

			logger.Info($"New {created.type} {created.entry} created for {path}");

			// localName is set here for both encrypted cases, because CreateFile assigns it too.
			if (localName != null)
			{
				created.entry.LocalName = Entry.Name.Split(localName);
			}

			lock (directoryContentCache)
			{
				var parent = directoryContentCache.Get(directoryPath);
				parent?.Add(created.entry);
			}

			return NtStatus.Success;

			Entry CreateFile()
			{
				// The comparison is false when there is no encryption, so plain folders keep the
				// name unchanged.
				if (encryption?.encryptNames == false)
				{
					localName = newName;
					newName += ".mountencr";
				}

				var file = cloud.NewFile(parentDir, newName);
				lock (cachedFiles)
					info.Context = cachedFiles.CreateEmpty(encryption?.crypto, file);
				return file;
			}
		}

		/// <summary>
		/// Access flags are checked in order. WriteData downloads into the cache so edits can be
		/// uploaded. ReadData downloads into the downloads folder. Delete may remove the entry at
		/// once. Reading attributes or permissions succeeds without a context.
		/// </summary>
		private NtStatus Open(string path, FileMode mode, DokanNet.FileAccess access, DokanFileInfo info, bool deleteOnClose, FolderEncryption? encryption, Cloud.File fileMeta)
		{
			if (access.HasFlag(DokanNet.FileAccess.WriteData))
			{
				// Means that file is open for writing. We need to download it first
				// Write operation will upload it.
				lock (cachedFiles)
					info.Context = cachedFiles.Download(encryption?.crypto, fileMeta, cloud, CancellationToken.None);

				logger.Info($"Open {path} for writing: {info.Context}");
				return NtStatus.Success;
			}
			else if (access.HasFlag(DokanNet.FileAccess.ReadData))
			{
				// Means that the file is open for reading.
				// Two options here: check if it's cached -> use cached file otherwise download it
				info.Context = cachedFiles.Download(encryption?.crypto, fileMeta, cloud, CancellationToken.None, downloadsFolder);

				logger.Info($"Open {path} for reading: {info.Context}");
				return NtStatus.Success;
			}
			else if (access.HasFlag(DokanNet.FileAccess.Delete))
			{
				// With delete-on-close the cloud entry is removed now, at open time.
				if (deleteOnClose)
				{
					logger.Debug($"File {path} aka {fileMeta} marked to be deleted on close.");
					DeleteEntry(path, fileMeta);
				}

				// The context holds the cloud metadata, not a local file.
				info.Context = fileMeta;
				return NtStatus.Success;
			}
			else if (access.HasFlag(DokanNet.FileAccess.ReadAttributes))
			{
				// I don't think we should do anything in this case
				return NtStatus.Success;
			}
			// Windows 7 - Search indexer is opening file for reading attributes and never closes it.
			// Lets return something that allows file access and prevent resource leak.
			else if (access.HasFlag(DokanNet.FileAccess.ReadPermissions))
			{
				return NtStatus.Success;
			}

			return NtStatus.NotImplemented;
		}

		/// <summary>
		/// Replaces the handle's context with an empty local copy that uses the encryption of the
		/// nearest unlocked folder.
		/// </summary>
		private NtStatus Truncate(string path, DokanFileInfo info, Cloud.File fileMeta)
		{
			lock (cachedFiles)
			{
				info.Context = cachedFiles.Truncate(GetEncryption(path)?.crypto, fileMeta, cloud);
			}
			logger.Info($"Truncated file {path}");
			return NtStatus.Success;
		}
	}
}
