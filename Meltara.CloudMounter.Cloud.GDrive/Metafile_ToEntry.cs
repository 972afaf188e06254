/*
 * Converts Drive file metadata into the mount's Directory, File and GoogleDocFile entries and
 * copies the created and modified times onto each.
 */
using Entry = Meltara.CloudMounter.Cloud.Entry;
using MetaFile = Google.Apis.Drive.v3.Data.File;

namespace Meltara.CloudMounter.Cloud.GDrive
{
	internal static class Metafile_ToEntry
	{
		internal static Directory ToDirectory(this MetaFile meta, string overrideName = null)
		{
			var directory = new Directory(meta.Id, overrideName ?? meta.Name);
			return FillTime(directory, meta);
		}

		/// <summary>
		/// Any MIME type under the google-apps prefix becomes a GoogleDocFile whose kind is the
		/// rest of the type, e.g. application/vnd.google-apps.spreadsheet gives spreadsheet. Other
		/// files take meta.Size, or fileSize when Drive returned no size.
		/// </summary>
		internal static File ToFile(this MetaFile meta, long fileSize = 0)
		{
			File file;
			if(meta.MimeType.StartsWith(MimeType.GAPPS_PREFIX))
			{
				file = new GoogleDocFile(meta.Id, meta.Name, meta.MimeType.Substring(MimeType.GAPPS_PREFIX.Length));
			}
			else
			{
				file = new File(meta.Id, meta.Name, meta.Size ?? fileSize);
			}
			return FillTime(file, meta);
		}

		internal static Entry ToEntry(this MetaFile meta, long fileSize = 0)
		{
			// The folder check must come first: the folder type also starts with the google-apps
			// prefix, so ToFile would turn a folder into a GoogleDocFile.
			return (meta.MimeType == MimeType.DIRECTORY) ? (Entry)meta.ToDirectory() : meta.ToFile(fileSize);
		}

		private static E FillTime<E>(E entry, MetaFile meta)
			where E: Entry
		{
			entry.Created = meta.CreatedTime;
			entry.Modified = meta.ModifiedTime;
			return entry;
		}

	}
}
