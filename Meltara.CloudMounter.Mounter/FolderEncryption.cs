namespace Meltara.CloudMounter.Mounter
{
	/// <summary>
	/// The encryption of an unlocked folder: its key and whether names are encrypted too.
	/// </summary>
	struct FolderEncryption
	{
		public Crypto.Crypto crypto;
		public bool encryptNames;
	}
}
