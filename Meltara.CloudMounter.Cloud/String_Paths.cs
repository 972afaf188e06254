using System;
using System.Collections.Generic;
using System.Linq;

namespace Meltara.CloudMounter.Cloud {
	public static class String_ReplacePrefix {
		public static string ReplacePrefix(this string @this, string prefix, string replacement)
			=> @this.StartsWith(prefix, StringComparison.Ordinal) ? replacement + @this.Substring(prefix.Length) : @this;
	}

	public static class String_RebasePath {
		/// <summary>
		/// A drive path at or under oldPath moved to newPath, such as "\a\b\c" from "\a" to "\x"
		/// giving "\x\b\c"; null for any other path.
		/// </summary>
		public static string RebasePath(this string @this, string oldPath, string newPath) {
			if(string.Equals(@this, oldPath, StringComparison.OrdinalIgnoreCase))
				return newPath;
			return @this.StartsWith(oldPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase) ? newPath.TrimEnd('\\') + @this.Substring(oldPath.TrimEnd('\\').Length) : null;
		}
	}

	public static class Entry_FilterFilesIn {
		/// <summary>
		/// The files that are the entry or lie under it, their ids being paths split by separator.
		/// </summary>
		public static IEnumerable<string> FilterFilesIn(this Entry @this, IEnumerable<string> files, char separator) {
			var folder = @this.Id.TrimEnd(separator) + separator;
			return files.Where(f => f == @this.Id || f.StartsWith(folder, StringComparison.Ordinal));
		}
	}
}
