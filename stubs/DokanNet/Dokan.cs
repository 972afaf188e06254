// Stand-in for DokanNet 1.x, the .NET binding of the Dokan user-mode file-system driver for Windows:
// only the members this project calls. There is no driver here: Mount registers the operations under
// their drive letter, calls Mounted, blocks until Dokan.Unmount of that letter, then calls Unmounted.
// While mounted, Dokan.Find(mountPoint) gives the operations, so a host or a test issues the calls
// Windows would (the stand-in issues none itself, so the thread count and options are not used).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Threading;

namespace DokanNet
{
	public enum NtStatus : long
	{
		Success = 0,
		Error = 0xC0000001,
		NotImplemented = 0xC0000002,
		AccessDenied = 0xC0000022,
		ObjectNameInvalid = 0xC0000033,
		ObjectNameNotFound = 0xC0000034,
		ObjectNameCollision = 0xC0000035,
		ObjectPathNotFound = 0xC000003A,
		MediaWriteProtected = 0xC00000A2,
		InternalError = 0xC00000E5,
		DirectoryNotEmpty = 0xC0000101,
	}

	public static class DokanResult
	{
		public const NtStatus Success = NtStatus.Success;
		public const NtStatus AccessDenied = NtStatus.AccessDenied;
		public const NtStatus FileExists = NtStatus.ObjectNameCollision;
		public const NtStatus NotImplemented = NtStatus.NotImplemented;
		public const NtStatus InternalError = NtStatus.InternalError;
	}

	[Flags]
	public enum FileAccess : long
	{
		ReadData = 0x1,
		WriteData = 0x2,
		AppendData = 0x4,
		ReadAttributes = 0x80,
		WriteAttributes = 0x100,
		Delete = 0x10000,
		ReadPermissions = 0x20000,
		Synchronize = 0x100000,
	}

	[Flags]
	public enum DokanOptions : long
	{
		FixedDrive = 0,
		WriteProtection = 8,
	}

	[Flags]
	public enum FileSystemFeatures : uint
	{
		CasePreservedNames = 0x2,
		UnicodeOnDisk = 0x4,
		ReadOnlyVolume = 0x80000,
	}

	public struct FileInformation
	{
		public string FileName { get; set; }
		public FileAttributes Attributes { get; set; }
		public DateTime? CreationTime { get; set; }
		public DateTime? LastAccessTime { get; set; }
		public DateTime? LastWriteTime { get; set; }
		public long Length { get; set; }
	}

	/// <summary>
	/// One handle's state, handed to every call on that handle (a class, as in 1.x).
	/// </summary>
	public sealed class DokanFileInfo
	{
		public object Context { get; set; }
		public bool IsDirectory { get; set; }
		public bool DeleteOnClose { get; set; }
		/// <summary>
		/// In DokanNet only Context, IsDirectory and DeleteOnClose can be set, and the driver fills
		/// in the rest; here every property is settable.
		/// </summary>
		public bool PagingIo { get; set; }
		public bool SynchronousIo { get; set; }
		public bool NoCache { get; set; }
		public bool WriteToEndOfFile { get; set; }
		public int ProcessId { get; set; }
	}

	public interface IDokanOperations
	{
		NtStatus CreateFile(string fileName, FileAccess access, FileShare share, FileMode mode, FileOptions options, FileAttributes attributes, DokanFileInfo info);
		void Cleanup(string fileName, DokanFileInfo info);
		void CloseFile(string fileName, DokanFileInfo info);
		NtStatus ReadFile(string fileName, byte[] buffer, out int bytesRead, long offset, DokanFileInfo info);
		NtStatus WriteFile(string fileName, byte[] buffer, out int bytesWritten, long offset, DokanFileInfo info);
		NtStatus FlushFileBuffers(string fileName, DokanFileInfo info);
		NtStatus GetFileInformation(string fileName, out FileInformation fileInfo, DokanFileInfo info);
		NtStatus FindFiles(string fileName, out IList<FileInformation> files, DokanFileInfo info);
		NtStatus FindFilesWithPattern(string fileName, string searchPattern, out IList<FileInformation> files, DokanFileInfo info);
		NtStatus SetFileAttributes(string fileName, FileAttributes attributes, DokanFileInfo info);
		NtStatus SetFileTime(string fileName, DateTime? creationTime, DateTime? lastAccessTime, DateTime? lastWriteTime, DokanFileInfo info);
		NtStatus DeleteFile(string fileName, DokanFileInfo info);
		NtStatus DeleteDirectory(string fileName, DokanFileInfo info);
		NtStatus MoveFile(string oldName, string newName, bool replace, DokanFileInfo info);
		NtStatus SetEndOfFile(string fileName, long length, DokanFileInfo info);
		NtStatus SetAllocationSize(string fileName, long length, DokanFileInfo info);
		NtStatus LockFile(string fileName, long offset, long length, DokanFileInfo info);
		NtStatus UnlockFile(string fileName, long offset, long length, DokanFileInfo info);
		NtStatus GetDiskFreeSpace(out long freeBytesAvailable, out long totalNumberOfBytes, out long totalNumberOfFreeBytes, DokanFileInfo info);
		NtStatus GetVolumeInformation(out string volumeLabel, out FileSystemFeatures features, out string fileSystemName, out uint maximumComponentLength, DokanFileInfo info);
		NtStatus GetFileSecurity(string fileName, out FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info);
		NtStatus SetFileSecurity(string fileName, FileSystemSecurity security, AccessControlSections sections, DokanFileInfo info);
		NtStatus Mounted(DokanFileInfo info);
		NtStatus Unmounted(DokanFileInfo info);
		NtStatus FindStreams(string fileName, out IList<FileInformation> streams, DokanFileInfo info);
	}

	public static class Dokan
	{
		static readonly Dictionary<char, (IDokanOperations operations, ManualResetEventSlim unmount)> mounts = new Dictionary<char, (IDokanOperations, ManualResetEventSlim)>();

		/// <summary>
		/// Only the first character is used as the key, so a folder mount point takes its drive
		/// letter's slot; DokanNet can also mount at an empty NTFS folder.
		/// </summary>
		static char Letter(string mountPoint) => char.ToUpperInvariant(mountPoint[0]);

		public static void Mount(this IDokanOperations operations, string mountPoint, DokanOptions mountOptions, int threadCount)
		{
			var unmount = new ManualResetEventSlim();
			lock (mounts)
			{
				// A mount point already in use throws InvalidOperationException here; DokanNet
				// throws a DokanException when mounting fails.
				if (mounts.ContainsKey(Letter(mountPoint)))
					throw new InvalidOperationException($"Mount point {mountPoint} is in use");
				mounts.Add(Letter(mountPoint), (operations, unmount));
			}
			try
			{
				operations.Mounted(new DokanFileInfo());
				unmount.Wait();
			}
			finally
			{
				lock (mounts)
					mounts.Remove(Letter(mountPoint));
			}
			operations.Unmounted(new DokanFileInfo());
		}

		public static bool Unmount(char driveLetter)
		{
			lock (mounts)
			{
				if (!mounts.TryGetValue(char.ToUpperInvariant(driveLetter), out var mount))
					return false;
				mount.unmount.Set();
				return true;
			}
		}

		/// <summary>
		/// The operations mounted at the mount point ("X:\" or "X"), or null.
		/// </summary>
		public static IDokanOperations Find(string mountPoint)
		{
			lock (mounts)
				return mounts.TryGetValue(Letter(mountPoint), out var mount) ? mount.operations : null;
		}
	}
}
