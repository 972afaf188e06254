/*
 * Presents an encrypted local file copy as plain data by decrypting and encrypting it in 64 KiB
 * blocks through the shared Crypto object. Read and Write both open the wrapped file, move to the
 * aligned block start that Crypto.Align gives, and work block by block; a write that begins or
 * ends partway through a block reads that block back, decrypts it, overlays the new bytes and
 * encrypts it again. Uploads, metadata, size changes and the local path all pass straight through
 * to the wrapped file.
 */
using System;
using System.IO;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Mounter.Crypto;

namespace Meltara.CloudMounter.Mounter
{
	public class DecryptedFile : IFile, IDisposable
	{
		const int FileBlockSize = 65536;

		public readonly File Encrypted;

		readonly Crypto.Crypto crypto;
		
		public DecryptedFile(Crypto.Crypto crypto, File encrypted)
		{
			Encrypted = encrypted;
			this.crypto = crypto;
		}
		
		public void StartUpload(IAsyncCloudFileContentSetter uploader, Func<Upload> uploadFactory, Action<Upload> onComplete)
		{
			Encrypted.StartUpload(uploader, uploadFactory, onComplete);
		}
		
		public Cloud.File Meta
		{
			get { return Encrypted.Meta; }
			set { Encrypted.Meta = value; }
		}
		
		public string DrivePath { get; set; }
		
		public string LocalPath
		{
			get { return Encrypted.LocalPath; }
		}
		
		public bool Modified
		{
			get { return Encrypted.Modified; }
		}
		
		public Upload Upload
		{
			get { return Encrypted.Upload; }
		}
		
		public void CancelUpload()
		{
			Encrypted.CancelUpload();
		}
		
		public int Read(byte[] buffer, long position)
		{
			int offset = 0;
			int count = buffer.Length;
			// Offset inside the first block: for position 70000 the shift is 70000 - 65536 = 4464,
			// so decryption of that block starts copying at byte 4464.
			int shift = (int)(position % FileBlockSize);
			int readCount = 0;
			// Blocks the calling thread until the read stream has opened.
			using (var file = Encrypted.OpenToReadAsync().Result)
			{
				file.Position = Crypto.Crypto.Align(position);
				while (count > 0)
				{
					(int actual, int copied) = DecryptBlock(file, buffer, offset, count, shift);
					// Only the first block starts mid-block; every later block is copied from its
					// start.
					shift = 0;
					count -= copied;
					offset += copied;
					readCount += copied;
					
					// A block shorter than 65536 bytes was the last one in the file, so reading
					// stops even if the buffer is not full.
					if (actual != FileBlockSize)
						break;
				}
			}
			return readCount;
		}
		
		/// <summary>
		/// Returns two numbers: how many encrypted bytes were read from the source, and how many
		/// decrypted bytes went into the buffer from shift onward. The first tells callers whether
		/// the end of the file was reached.
		/// </summary>
		private (int, int) DecryptBlock(Stream source, byte[] buffer, int offset = 0, int count = FileBlockSize, int shift = 0)
		{
			if (count == 0)
				return (0, 0);
			
			var block = new byte[FileBlockSize];
			var actual = source.Read(block, 0, FileBlockSize);
			return (actual, crypto.Transform(new MemoryStream(block, 0, actual), encrypt: false, predicate: ms => {
				ms.Position = shift;
				return ms.Read(buffer, offset, count);
			}));
		}
		
		public void Write(byte[] buffer, long position)
		{
			int offset = 0;
			int count = buffer.Length;
			int shift = (int)(position % FileBlockSize);
			using(var file = Encrypted.OpenToWrite())
			{
				void EncryptAndWrite(byte[] data, int start, int length)
				{
					// Writes exactly length bytes of the transformed output, so the block keeps
					// the same length after encryption.
					file.Write(crypto.Transform(new MemoryStream(data, start, length), encrypt: true, predicate: ms => ms.ToArray()), 0, length);
				}
				file.Position = Crypto.Crypto.Align(position);
				// Read-modify-write of the first partial block: it is read, the file is moved back
				// to the block start, and the block is written again over itself.
				if (shift != 0)
				{
					var target = new byte[FileBlockSize];
					var length = DecryptBlock(file, target).Item1;
					file.Position = Crypto.Crypto.Align(position);
					var copy = Math.Min(count, FileBlockSize - shift);
					// Keeps the existing block length when the new data ends before the old
					// content does, else the block ends where the new data ends.
					var blockLength = Math.Max(length, shift + copy);
					Array.Copy(buffer, 0, target, shift, copy);
					EncryptAndWrite(target, 0, blockLength);
					offset += copy;
					count -= copy;
				}
				// Uses "greater than" so that a final block of exactly 65536 bytes goes to the
				// tail step below, which reads the old block first.
				while (count > FileBlockSize)
				{
					EncryptAndWrite(buffer, offset, FileBlockSize);
					offset += FileBlockSize;
					count -= FileBlockSize;
				}
				if (count != 0)
				{
					var target = new byte[FileBlockSize];
					long curr = file.Position;
					var length = DecryptBlock(file, target).Item1;
					Array.Copy(buffer, offset, target, 0, count);
					file.Position = curr;
					// Keeps old bytes past the new data: 100 new bytes over an old 300-byte block
					// write 300 bytes back.
					EncryptAndWrite(target, 0, Math.Max(count, length));
				}
			}
		}
		/// <summary>
		/// Returns the transformed bytes as a new, separate MemoryStream.
		/// </summary>
		MemoryStream Transform(byte[] buffer, int offset, int count, bool encrypt) => 
		  crypto.Transform(new MemoryStream(buffer, offset, count), encrypt: encrypt, predicate: m => new MemoryStream(m.ToArray()));
		
		public void CorrectFileSize()
		{
			Encrypted.CorrectFileSize();
		}

		public void SetFileSize(long size)
		{
			Encrypted.SetFileSize(size);
		}
		
		/// <summary>
		/// Releases nothing; the wrapped file is not disposed here.
		/// </summary>
		public void Dispose()
		{
			
		}
	}
}
