/*
 * Turns a writable directory into the one-element parents array Drive takes when creating an item,
 * and refuses read-only directories.
 */
using System.Runtime.CompilerServices;

namespace Meltara.CloudMounter.Cloud.GDrive
{
    internal static class Directory_AsParents
	{
		/// <summary>
		/// CallerMemberName fills method with the calling member, such as MakeDir or NewFile, so
		/// the IsReadonly error names that operation.
		/// </summary>
		public static string[] AsParents(this Directory directory, [CallerMemberName]string method = null)
		{
			if (!directory.IsReadOnly())
			{
				return new[] { directory.Id };
			}
			throw new Error.Entry.IsReadonly(directory, method);
		}
	}
}
