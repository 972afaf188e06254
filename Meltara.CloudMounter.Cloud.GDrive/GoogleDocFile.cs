/*
 * Represents a native Google Docs item as a read-only internet shortcut that opens the document in
 * the browser. The name gets a ".{kind}.url" extension, the size is the byte length of the
 * shortcut text, and GetFileContentAsync writes that same text in place of a download.
 */
using System.IO;

namespace Meltara.CloudMounter.Cloud.GDrive
{
	internal sealed class GoogleDocFile : File
	{
		/// <param name="kind">https://developers.google.com/drive/api/v3/mime-types</param>
		public GoogleDocFile(string id, string name, string kind) : base(
			id, new Entry.Name(name, $".{kind}.url"), WriteUrlFile(new MemoryStream(), id))
		{
		}

		public override void SetFileSize(long newSize)
		{
			throw new System.InvalidOperationException();
		}

		public override bool IsReadOnly()
		{
			return true;
		}

		public void WriteUrlFile(Stream urlFileStream)
		{
			WriteUrlFile(urlFileStream, Id);
		}

		/// <summary>
		/// Flush pushes the buffered text into the stream before its Length is read; the writer is
		/// not disposed, because that would close the stream. Length covers the whole stream, so it
		/// equals the shortcut size only for a fresh stream, as in the constructor.
		/// </summary>
		private static long WriteUrlFile(Stream urlFileStream, string docId)
		{
			StreamWriter sw = new StreamWriter(urlFileStream);
			sw.WriteLine("[InternetShortcut]");
			sw.WriteLine($"URL=https://docs.google.com/open?id={docId}");
			sw.WriteLine("IconIndex=0");
			sw.WriteLine($"IconFile={typeof(Connection).Assembly.Location}");
			sw.Flush();
			return urlFileStream.Length;
		}
	}
}
