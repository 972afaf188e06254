using System.IO;
using System.Threading.Tasks;

namespace Meltara.CloudMounter.Mounter
{
	/// <summary>
	/// A download for reading, kept in memory or in the downloads folder. The first write copies it
	/// to its local path in the uploads folder, which serves every later read and write.
	/// </summary>
	sealed class TempFile : File
	{
		readonly byte[] content;
		readonly string downloadPath;
		bool copied;

		public TempFile(string localPath, Task ready, byte[] content) : base(localPath, ready, false)
		{
			this.content = content;
		}

		public TempFile(string localPath, Task ready, string downloadPath) : base(localPath, ready, false)
		{
			this.downloadPath = downloadPath;
		}

		public override async Task<Stream> OpenToReadAsync()
		{
			bool local;
			lock (this)
				local = copied;
			if (local)
				return await base.OpenToReadAsync().ConfigureAwait(false);
			await ready.ConfigureAwait(false);
			return content != null
				? new MemoryStream(content, false)
				: (Stream)new FileStream(downloadPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		public override Stream OpenToWrite()
		{
			lock (this)
			{
				if (!copied)
				{
					ready.Wait();
					if (content != null)
						System.IO.File.WriteAllBytes(LocalPath, content);
					else
						System.IO.File.Copy(downloadPath, LocalPath, true);
					copied = true;
				}
			}
			return base.OpenToWrite();
		}
	}
}
