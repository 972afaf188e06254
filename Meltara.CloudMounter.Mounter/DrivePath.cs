namespace Meltara.CloudMounter.Mounter
{
	/// <summary>
	/// Splits and joins Dokan's drive paths ("\dir\file", root "\") as System.IO.Path does on
	/// Windows, on any system.
	/// </summary>
	static class DrivePath
	{
		/// <summary>
		/// Null for the root, "\" for an entry of the root.
		/// </summary>
		public static string GetDirectoryName(string path)
		{
			var last = path.LastIndexOf('\\');
			return path == @"\" ? null : last < 0 ? "" : last == 0 ? @"\" : path.Substring(0, last);
		}

		public static string GetFileName(string path) => path.Substring(path.LastIndexOf('\\') + 1);

		public static string Combine(string directory, string name) => directory.EndsWith(@"\") ? directory + name : directory + @"\" + name;
	}
}
