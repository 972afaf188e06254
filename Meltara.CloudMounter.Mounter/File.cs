using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
	/// <summary>
	/// The local cached copy of a cloud file. It is usable once ready completes (the download or
	/// creation of the local file).
	/// </summary>
	public class File : IFile
	{
		protected readonly Task ready;
		CancellationTokenSource uploadCanceler;

		public File(string localPath, Task ready, bool modified)
		{
			LocalPath = localPath;
			this.ready = ready;
			Modified = modified;
		}

		public Cloud.File Meta { get; set; }
		public string DrivePath { get; set; }
		public string LocalPath { get; }
		public bool Modified { get; private set; }

		/// <summary>
		/// The upload that has not finished yet, else null.
		/// </summary>
		public Upload Upload { get; private set; }

		public virtual async Task<Stream> OpenToReadAsync()
		{
			await ready.ConfigureAwait(false);
			return new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		/// <summary>
		/// Marks the file modified; the file's size is taken from the local copy when the stream closes.
		/// </summary>
		public virtual Stream OpenToWrite()
		{
			ready.Wait();
			Modified = true;
			return new WriteStream(this);
		}

		public int Read(byte[] buffer, long position)
		{
			using (var stream = OpenToReadAsync().Result)
			{
				stream.Position = position;
				int total = 0, count;
				while (total < buffer.Length && (count = stream.Read(buffer, total, buffer.Length - total)) > 0)
					total += count;
				return total;
			}
		}

		public void Write(byte[] buffer, long position)
		{
			using (var stream = OpenToWrite())
			{
				stream.Position = position;
				stream.Write(buffer, 0, buffer.Length);
			}
		}

		public void SetFileSize(long size)
		{
			using (var stream = OpenToWrite())
				stream.SetLength(size);
		}

		public void CorrectFileSize()
		{
			Meta?.SetFileSize(new FileInfo(LocalPath).Length);
		}

		public void StartUpload(IAsyncCloudFileContentSetter uploader, Func<Upload> uploadFactory, Action<Upload> onComplete)
		{
			Upload upload;
			var canceler = new CancellationTokenSource();
			lock (this)
			{
				uploadCanceler?.Cancel();
				uploadCanceler = canceler;
				Modified = false;
				upload = Upload;
			}
			// An unfinished upload of this file is carried on, so it stays one entry in the list.
			upload = upload ?? uploadFactory();
			lock (this)
				Upload = upload;
			Task.Run(() => UploadAsync(uploader, canceler.Token)).ContinueWith(task =>
			{
				lock (this)
				{
					if (task.Status != TaskStatus.RanToCompletion || canceler.IsCancellationRequested)
						return;
					Upload = null;
				}
				onComplete(upload);
			});
		}

		public void CancelUpload()
		{
			lock (this)
				uploadCanceler?.Cancel();
		}

		public async Task UploadAsync(IAsyncCloudFileContentSetter uploader, CancellationToken cancellationToken)
		{
			using (var content = await OpenToReadAsync().ConfigureAwait(false))
				await uploader.SetFileContentAsync(Meta, content, cancellationToken).ConfigureAwait(false);
		}

		public override string ToString() => $"{Meta}:{LocalPath}";

		sealed class WriteStream : FileStream
		{
			readonly File file;

			public WriteStream(File file) : base(file.LocalPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite)
			{
				this.file = file;
			}

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				if (disposing)
					file.CorrectFileSize();
			}
		}
	}
}
