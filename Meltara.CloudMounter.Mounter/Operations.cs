/*
 * Adapts Dokan's file-system callbacks to DriveImpl. Each callback builds a Trace from the path
 * and its DokanFileInfo, then runs its work in a lambda through Run, or through Write when the
 * call changes the drive, and returns the status the tracer records. Results that Dokan takes as
 * out parameters are captured in locals inside the lambda and copied out after Run, because a
 * lambda cannot assign them; when Run catches an exception they keep their defaults. Mount sets
 * writeProtected before blocking in Dokan's Mount, and every callback reads it. Deletion is only
 * checked by DeleteFile and DeleteDirectory and is carried out in Cleanup, and calls with a fixed
 * answer skip Run and go straight to the tracer.
 */
using DokanNet;
using log4net;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Mounter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using FileAccess = DokanNet.FileAccess;

namespace Meltara.CloudMounter.Dokan
{
	/// <summary>
	/// Dokan's calls onto DriveImpl. Each call is traced; an OperationException gives its status, a
	/// change the cloud refuses gives AccessDenied, any other exception is logged and gives
	/// InternalError. A write-protected mount refuses writes, and a read-only file writes to its content.
	/// </summary>
	internal sealed class Operations : IDokanOperations
	{
		/// <summary>
		/// Writing includes WriteAttributes and Delete, so a write-protected mount also refuses
		/// opens meant for renaming, deleting or changing attributes; WritingContent leaves them
		/// out, so a read-only file can still be renamed or deleted.
		/// </summary>
		const FileAccess Writing = FileAccess.WriteData | FileAccess.AppendData | FileAccess.WriteAttributes | FileAccess.Delete;
		const FileAccess WritingContent = FileAccess.WriteData | FileAccess.AppendData;

		// An unlimited or unreported quota shows as 1 PiB free.
		const long Unlimited = 1L << 50;

		readonly Mounter.Options options;
		readonly DriveImpl impl;
		readonly Tracer tracer;
		/// <summary>
		/// Set by Mount before Dokan's Mount blocks, so every callback made during the mount sees
		/// the final value.
		/// </summary>
		bool writeProtected;

		/// <summary>
		/// Set only when Dokan's Mount throws; it stays null after a normal unmount.
		/// </summary>
		public Exception Exception { get; private set; }

		public Operations(Mounter.Options options, DriveImpl impl, ILog logger)
		{
			this.options = options;
			this.impl = impl;
			this.tracer = new Tracer(logger);
		}

		/// <summary>
		/// Blocks until the drive is unmounted; a failure to mount is kept in Exception.
		/// </summary>
		public void Mount(bool writeProtected, BasicOptions cloudOptions)
		{
			this.writeProtected = writeProtected;
			try
			{
				// Resolves to Dokan's extension Mount, which returns only after the drive is
				// unmounted; the thread count comes from the cloud options.
				this.Mount(options.GetMountPoint(), writeProtected ? DokanOptions.WriteProtection : DokanOptions.FixedDrive, cloudOptions.THREADS);
			}
			catch (Exception e)
			{
				Exception = e;
			}
		}

		/// <summary>
		/// The order of the catch clauses matters: OperationException keeps its own status, and the
		/// general clause would otherwise swallow the cloud's refusals.
		/// </summary>
		NtStatus Run(Trace trace, Func<NtStatus> call)
		{
			try
			{
				trace.result.Status = call();
			}
			catch (OperationException e)
			{
				trace.result.Status = e.error;
			}
			catch (Exception e) when (((e as AggregateException)?.InnerException ?? e) is Cloud.Error.AccessDenied or Cloud.Error.Entry.IsReadonly)
			{
				// Reached when the exception, or the inner exception of an AggregateException as
				// thrown by Wait or Result, is the cloud's AccessDenied or IsReadonly; the
				// exception is kept in the trace.
				trace.result = new Result { Status = DokanResult.AccessDenied, Exception = e };
			}
			catch (Exception e)
			{
				trace.result = new Result { Status = DokanResult.InternalError, Exception = e };
			}
			return tracer.Add(trace);
		}

		/// <summary>
		/// The check runs inside Run, so a refusal is traced like any other result, with
		/// MediaWriteProtected rather than AccessDenied.
		/// </summary>
		NtStatus Write(Trace trace, Func<NtStatus> call) => Run(trace, () => writeProtected ? NtStatus.MediaWriteProtected : call());

		public NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, DokanFileInfo info)
		{
			return Run(new Trace(info) { path = fileName, parameters = $"{mode} {access}" }, () =>
			{
				// A write-protected mount opens existing entries for reading only.
				if (writeProtected && ((access & Writing) != 0 || mode != FileMode.Open && mode != FileMode.OpenOrCreate))
					return DokanResult.AccessDenied;
				// A read-only file opens as Windows opens one: its content is not written, overwritten or truncated.
				if (((access & WritingContent) != 0 || mode == FileMode.Create || mode == FileMode.Truncate) && IsReadOnlyFile(fileName))
					return DokanResult.AccessDenied;
				// On a write-protected mount, FileMode.Open keeps OpenOrCreate, which passed the
				// check above, from creating a missing entry.
				var status = impl.CreateFile(fileName, writeProtected ? FileMode.Open : mode, access, info, info.DeleteOnClose);
				// Only when impl.CreateFile has left an IFile in the handle's context is it given
				// the drive path it was opened under.
				if (info.Context is IFile file)
					file.DrivePath = fileName;
				return status;
			});
		}

		/// <summary>
		/// A file or folder marked for deletion (by DeleteFile or DeleteDirectory) goes when its
		/// last handle is cleaned up.
		/// </summary>
		public void Cleanup(string fileName, DokanFileInfo info)
		{
			Run(new Trace(info) { path = fileName }, () =>
			{
				// Cleanup returns nothing to Dokan, so a failed deletion shows only in the trace.
				if (info.DeleteOnClose)
				{
					if (info.IsDirectory)
						impl.DeleteDirectory(fileName);
					else
						impl.DeleteFile(fileName);
				}
				return DokanResult.Success;
			});
		}

		public void CloseFile(string fileName, DokanFileInfo info)
		{
			Run(new Trace(info) { path = fileName }, () =>
			{
				impl.CloseFile(fileName, info);
				return DokanResult.Success;
			});
		}

		public NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, DokanFileInfo info)
		{
			var read = 0;
			var status = Run(new Trace(info) { path = fileName, parameters = $"[{offset},+{buffer.Length})" }, () =>
			{
				read = impl.ReadFile(fileName, buffer, offset, info);
				return DokanResult.Success;
			});
			bytesRead = read;
			return status;
		}

		public NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, DokanFileInfo info)
		{
			var written = 0;
			var status = Write(new Trace(info) { path = fileName, parameters = $"[{offset},+{buffer.Length})" }, () =>
			{
				// When appending, the offset becomes the current length: for a 100-byte file, a
				// 10-byte append writes bytes [100,110).
				if (info.WriteToEndOfFile)
					offset = impl.GetFileInformation(fileName).Length;
				written = impl.WriteFile(fileName, buffer, offset, info);
				return DokanResult.Success;
			});
			bytesWritten = written;
			return status;
		}

		public NtStatus FlushFileBuffers(string fileName, DokanFileInfo info)
		{
			// The status from impl is passed through unchanged.
			return Run(new Trace(info) { path = fileName }, () => impl.FlushFileBuffers(fileName, info));
		}

		public NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, DokanFileInfo info)
		{
			var result = default(FileInformation);
			var status = Run(new Trace(info) { path = fileName }, () =>
			{
				result = impl.GetFileInformation(fileName);
				return DokanResult.Success;
			});
			fileInfo = result;
			return status;
		}

		public NtStatus FindFiles(string fileName, out IList<FileInformation> files, DokanFileInfo info)
		{
			IList<FileInformation> result = null;
			var status = Run(new Trace(info) { path = fileName }, () =>
			{
				result = impl.GetDirectoryContent(fileName);
				return DokanResult.Success;
			});
			files = result;
			return status;
		}

		/// <summary>
		/// A pattern with wildcards is left to Dokan, which lists through FindFiles and filters.
		/// </summary>
		public NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, DokanFileInfo info)
		{
			IList<FileInformation> result = null;
			var status = Run(new Trace(info) { path = fileName, parameters = searchPattern }, () =>
			{
				// The asterisk and question mark, and the DOS wildcards <, > and ", all count as
				// wildcards; a pattern without them is handed to impl.FindEntry as one name.
				if (searchPattern.IndexOfAny("*?<>\"".ToCharArray()) >= 0)
					return DokanResult.NotImplemented;
				result = impl.FindEntry(fileName, searchPattern);
				return DokanResult.Success;
			});
			files = result;
			return status;
		}

		// Clouds keep no attributes or times of their own.
		public NtStatus SetFileAttributes(string fileName, FileAttributes attributes, DokanFileInfo info)
		{
			// Refused on a write-protected mount; otherwise it succeeds without changing anything.
			return Write(new Trace(info) { path = fileName, parameters = attributes.ToString() }, () => DokanResult.Success);
		}

		public NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, DokanFileInfo info)
		{
			return Write(new Trace(info) { path = fileName }, () => DokanResult.Success);
		}

		/// <summary>
		/// Only checks: Cleanup deletes once Windows has set DeleteOnClose.
		/// </summary>
		public NtStatus DeleteFile(string fileName, DokanFileInfo info)
		{
			return Write(new Trace(info) { path = fileName }, () =>
			{
				// A missing path throws from GetFileInformation, and Run returns that exception's
				// status.
				impl.GetFileInformation(fileName);
				return DokanResult.Success;
			});
		}

		/// <summary>
		/// Only checks, as DeleteFile; the root and a folder with entries stay.
		/// </summary>
		public NtStatus DeleteDirectory(string fileName, DokanFileInfo info)
		{
			// The root always counts as not empty, so it can never be deleted.
			return Write(new Trace(info) { path = fileName }, () =>
				fileName == @"\" || impl.GetDirectoryContent(fileName).Any() ? NtStatus.DirectoryNotEmpty : DokanResult.Success);
		}

		public NtStatus MoveFile(string oldName, string newName, bool replace, DokanFileInfo info)
		{
			return Write(new Trace(info) { path = oldName, parameters = $"-> {newName} {replace}" }, () =>
			{
				// A change of case alone finds the entry itself.
				if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase) && Exists(newName))
				{
					// Without replace, an existing target fails with FileExists, which is
					// ObjectNameCollision.
					if (!replace)
						return DokanResult.FileExists;
					// The existing target is deleted first, so impl.MoveFile never meets an
					// existing target except for a change of case.
					impl.DeleteFile(newName);
				}
				return impl.MoveFile(oldName, newName);
			});
		}

		// The entry's attributes; null when the path names nothing.
		FileAttributes? Attributes(string path)
		{
			try
			{
				// Only OperationException means the path names nothing; any other exception
				// reaches the caller's Run.
				return impl.GetFileInformation(path).Attributes;
			}
			catch (OperationException)
			{
				return null;
			}
		}

		bool Exists(string path) => Attributes(path) != null;

		/// <summary>
		/// False for a missing path, so creating a new file is never refused here; a folder with
		/// the ReadOnly flag is not refused either.
		/// </summary>
		bool IsReadOnlyFile(string path) => Attributes(path) is FileAttributes attributes && attributes.HasFlag(FileAttributes.ReadOnly) && !attributes.HasFlag(FileAttributes.Directory);

		public NtStatus SetEndOfFile(string fileName, long length, DokanFileInfo info)
		{
			return Write(new Trace(info) { path = fileName, parameters = length.ToString() }, () =>
			{
				// The size is set through the handle's open file, not looked up by path.
				impl.SetFileSize(info, length);
				return DokanResult.Success;
			});
		}

		// The size is set by SetEndOfFile; clouds allocate no space ahead.
		public NtStatus SetAllocationSize(string fileName, long length, DokanFileInfo info)
		{
			return Write(new Trace(info) { path = fileName, parameters = length.ToString() }, () => DokanResult.Success);
		}

		public NtStatus LockFile(string fileName, long offset, long length, DokanFileInfo info)
		{
			// Answered without Run, so it succeeds even on a write-protected mount.
			return tracer.Add(new Trace(info, DokanResult.Success) { path = fileName });
		}

		public NtStatus UnlockFile(string fileName, long offset, long length, DokanFileInfo info)
		{
			return tracer.Add(new Trace(info, DokanResult.Success) { path = fileName });
		}

		public NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, DokanFileInfo info)
		{
			long free = 0, total = 0;
			var status = Run(new Trace(info), () =>
			{
				var drive = impl.GetDriveInfo();
				// free is Free, else Total minus Used, else Unlimited; the subtraction is null if
				// either value is null. Free null, Total 100, Used 30 gives 70; with Total null it
				// gives 2^50.
				free = drive.Free ?? drive.Total - drive.Used ?? Unlimited;
				// Without a Total, total is Used plus free: Used 30 and no other values gives 30 +
				// 2^50.
				total = drive.Total ?? (drive.Used ?? 0) + free;
				return DokanResult.Success;
			});
			// No per-user quota is told apart, so available and free are the same number.
			freeBytesAvailable = totalNumberOfFreeBytes = free;
			totalNumberOfBytes = total;
			return status;
		}

		public NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, DokanFileInfo info)
		{
			volumeLabel = options.Label;
			// CaseSensitiveSearch is not reported, matching the case-insensitive comparison in
			// MoveFile.
			features = FileSystemFeatures.CasePreservedNames | FileSystemFeatures.UnicodeOnDisk | (writeProtected ? FileSystemFeatures.ReadOnlyVolume : 0);
			// The file-system name is always NTFS and the name limit always 255, whatever the
			// cloud allows.
			fileSystemName = "NTFS";
			maximumComponentLength = 255;
			return tracer.Add(new Trace(info, DokanResult.Success));
		}

		// Dokan gives its default security when none is implemented.
		public NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info)
		{
			// Set to null, with NotImplemented as the status.
			security = null;
			return tracer.Add(new Trace(info, DokanResult.NotImplemented) { path = fileName });
		}

		public NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info)
		{
			return tracer.Add(new Trace(info, DokanResult.NotImplemented) { path = fileName });
		}

		public NtStatus Mounted(DokanFileInfo info)
		{
			return Run(new Trace(info), () =>
			{
				// A failure in impl.Mounted is traced, and Dokan is given its status.
				impl.Mounted();
				return DokanResult.Success;
			});
		}

		public NtStatus Unmounted(DokanFileInfo info)
		{
			return Run(new Trace(info), () =>
			{
				impl.Unmounted();
				return DokanResult.Success;
			});
		}

		public NtStatus FindStreams(string fileName, out IList<FileInformation> streams, DokanFileInfo info)
		{
			// An empty array, not null, goes out with NotImplemented.
			streams = new FileInformation[0];
			return tracer.Add(new Trace(info, DokanResult.NotImplemented) { path = fileName });
		}
	}
}
