using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Mounter.Crypto.DataStructures;

namespace Meltara.CloudMounter.Mounter
{
	internal static class Entry_Name_GetEncryption
	{
		/// <summary>
		/// The encryption that the extension names, or null for a plain file.
		/// </summary>
		public static Encryption? GetEncryption(this Entry.Name name)
		{
			switch (name.ext)
			{
				case ".mountencr":
					return Encryption.Content;
				case ".mountencr2":
					return Encryption.ContentAndName;
				default:
					return null;
			}
		}
	}
}
