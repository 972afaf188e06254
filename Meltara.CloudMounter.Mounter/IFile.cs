using System;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
	/// <summary>
	/// An open file of the drive: its cloud entry and the local copy that reads, writes and uploads.
	/// </summary>
	public interface IFile
	{
		Cloud.File Meta { get; set; }
		string DrivePath { get; set; }
		string LocalPath { get; }
		bool Modified { get; }
		Upload Upload { get; }

		/// <summary>
		/// Returns the bytes read, fewer than the buffer holds at the end of the file.
		/// </summary>
		int Read(byte[] buffer, long position);
		void Write(byte[] buffer, long position);
		void SetFileSize(long size);

		/// <summary>
		/// Cancels a running upload of this file and starts a new one; onComplete follows only an
		/// upload that finished.
		/// </summary>
		void StartUpload(IAsyncCloudFileContentSetter uploader, Func<Upload> uploadFactory, Action<Upload> onComplete);
		void CancelUpload();
	}
}
