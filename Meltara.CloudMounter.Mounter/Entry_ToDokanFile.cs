using DokanNet;
using System;
using System.IO;
using Meltara.CloudMounter.Cloud;

namespace Meltara.CloudMounter.Mounter
{
	internal static class Entry_ToDokanFile
	{
		public static FileInformation ToDokanFile(this Entry info)
		{
			var dummyDate = DateTime.Today;
			var attributes =
				(info.IsReadOnly() ? FileAttributes.ReadOnly : 0) |
				(info is Cloud.Directory ? FileAttributes.Directory :
				info is Cloud.File ? FileAttributes.NotContentIndexed : 0);

			return new FileInformation
			{
				FileName = info.GetName(),
				Length = info.GetFileSize(),
				Attributes = attributes,
				CreationTime = info.Created ?? dummyDate,
				LastWriteTime = info.Modified ?? dummyDate,
				LastAccessTime = info.Modified ?? dummyDate
			};
		}
	}
}
