/*
 * Turns a cloud entry into the Dokan file record, with attributes chosen by entry kind and
 * read-only state.
 */
using DokanNet;
using System;
using System.IO;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
	internal static class Entry_ToDokanFile
	{
		public static FileInformation ToDokanFile(this Entry entry)
		{
			// A missing creation or modified time becomes today's midnight; the access time copies
			// the modified time.
			var dummyDate = DateTime.Today;
			var attributes =
				(entry.IsReadOnly() ? FileAttributes.ReadOnly : 0) |
				(entry is Cloud.Directory ? FileAttributes.Directory :
				entry is Cloud.File ? FileAttributes.NotContentIndexed : 0);

			return new FileInformation
			{
				FileName = entry.GetName(),
				Length = entry.GetFileSize(),
				Attributes = attributes,
				CreationTime = entry.Created ?? dummyDate,
				LastWriteTime = entry.Modified ?? dummyDate,
				LastAccessTime = entry.Modified ?? dummyDate
			};
		}
	}
}
