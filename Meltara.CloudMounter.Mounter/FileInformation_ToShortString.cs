using System.Collections.Generic;
using System.Linq;
using DokanNet;

namespace Meltara.CloudMounter.Mounter
{
	static class FileInformation_ToShortString
	{
		/// <summary>
		/// For the log, such as "prefix a.txt:5, dir:0".
		/// </summary>
		public static string ToShortString(this IEnumerable<FileInformation> infos, string prefix) =>
			prefix + string.Join(", ", infos.Select(i => $"{i.FileName}:{i.Length}"));
	}
}
