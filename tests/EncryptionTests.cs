/*
 * Tests folder encryption through the mounted drive's CryptoApi. Each test starts from a backing
 * folder holding enc with a.txt, b.txt and sub/c.txt, plus an empty plain folder, mounted on
 * letter E. Encrypt runs the encryption with password "pw" and hint "hint" and then calls
 * d.Uploaded. Checks compare the files stored in the backing folder, through Stored, with what the
 * drive shows through d.List and d.Read. The class is its own progress sink and collects each
 * reported current file.
 */
using Meltara.CloudMounter.Mounter.Crypto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Meltara.CloudMounter.Tests.Drive;
using File = System.IO.File;

namespace Meltara.CloudMounter.Tests
{
	// Folder encryption through IMountedDrive.CryptoApi.
	public sealed class EncryptionTests : IDisposable, IProgress<Progress>
	{
		readonly Drive d = new Drive();
		readonly List<string> processed = new();
		/// <summary>
		/// Replaced when a test remounts the drive, since the old API belongs to the disposed
		/// mount.
		/// </summary>
		IFolderAPI api;

		public EncryptionTests()
		{
			// The files exist before Mount, so the drive finds them already stored.
			Directory.CreateDirectory(d.At("enc/sub"));
			Directory.CreateDirectory(d.At("plain"));
			foreach (var (name, text) in new[] { ("enc/a.txt", "alpha"), ("enc/b.txt", "bravo"), ("enc/sub/c.txt", "charlie") })
				File.WriteAllText(d.At(name), text);
			api = d.Mount(letter: 'E').Mounted.CryptoApi;
		}

		public void Dispose()
		{
			d.Dispose();
			Directory.Delete(d.Folder, true);
		}

		public void Report(Progress value) => processed.Add(value.CurrentFile);

		void Encrypt(bool names, string folder = @"\enc")
		{
			// Blocks on the task; the default token never cancels.
			api.EncryptAsync(folder, "pw", "hint", true, names, default, this).GetAwaiter().GetResult();
			d.Uploaded();
		}

		/// <summary>
		/// Ordinal order puts ".CMEncrypted" first, because '.' sorts before letters; the tests'
		/// Skip(1) relies on this.
		/// </summary>
		string[] Stored(string folder) => Directory.GetFileSystemEntries(d.At(folder)).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();

		void ShownPlain()
		{
			Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, d.List(@"\enc"));
			Assert.Equal("charlie", S(d.Read(@"\enc\sub\c.txt")));
		}

		[Fact]
		public void EncryptingStoresContentEncryptedAndDriveShowsItPlain()
		{
			Encrypt(false);
			Assert.Equal(new[] { ".CMEncrypted", "a.txt.mountencr", "b.txt.mountencr", "sub" }, Stored("enc"));
			// The encrypted c.txt must keep the 7 bytes of "charlie" while its bytes differ; Until
			// covers a rewrite that may still be under way.
			Until(() => new FileInfo(d.At("enc/sub/c.txt.mountencr")).Length == 7 && File.ReadAllText(d.At("enc/sub/c.txt.mountencr")) != "charlie");
			ShownPlain();
			// OfType drops null current files, and Distinct allows a file to be reported more than
			// once.
			Assert.Equal(new[] { "a.txt", "b.txt", "c.txt", "sub" }, processed.OfType<string>().Distinct().OrderBy(n => n));
			// Encrypting the root, which holds the encrypted enc, is refused.
			Assert.Throws<InvalidPasswordException>(() => Encrypt(false, @"\"));
		}

		[Fact]
		public void EncryptedNamesAreHiddenInTheFolder()
		{
			Encrypt(true);
			// With names encrypted, every stored entry but the marker, sub included, carries
			// ".mountencr2".
			Assert.All(Stored("enc").Skip(1), n => Assert.EndsWith(".mountencr2", n));
			ShownPlain();
			Assert.Equal(DokanNet.NtStatus.Success, d.Move(@"\enc\b.txt", @"\enc\z.txt"));
			Assert.All(Stored("enc").Skip(1), n => Assert.EndsWith(".mountencr2", n));
			Assert.Equal(new[] { "a.txt", "sub", "z.txt" }, d.List(@"\enc"));
		}

		[Fact]
		public void FilesWrittenInUnlockedFolderAreStoredEncryptedWithTheirSize()
		{
			Encrypt(false);
			var data = Data(150000);
			d.Write(@"\enc\copy.bin", FileMode.CreateNew, data, true);
			// The 3 bytes land at offset 70000 of the 150000-byte file; the next line patches the
			// expected data the same way.
			d.Write(@"\enc\copy.bin", FileMode.Open, B("xyz"), offset: 70000);
			B("xyz").CopyTo(data, 70000);
			Assert.NotEqual(data, File.ReadAllBytes(d.At("enc/copy.bin.mountencr")));
			d.Write(@"\enc\a.txt", FileMode.Open, B("!"), offset: 5);
			Assert.Equal(DokanNet.NtStatus.Success, d.Move(@"\enc\a.txt", @"\enc\renamed.txt"));
			d.Dispose();
			(api = d.Mount().Mounted.CryptoApi).Unlock(@"\enc", "pw");
			Assert.Equal(data, d.Read(@"\enc\copy.bin"));
			Assert.Equal("alpha!", S(d.Read(@"\enc\renamed.txt")));
		}

		[Fact]
		public void LockAndUnlockFollowPasswordAndSetState()
		{
			Encrypt(false);
			Assert.Equal((byte)FolderState.Unlocked, api.GetState(@"\enc"));
			Assert.Equal((byte)FolderState.Decrypted, api.GetState(@"\plain"));
			Assert.Throws<InvalidFolderException.NotEncrypted>(() => api.Lock(@"\plain"));
			api.Lock(@"\enc");
			Assert.Equal((byte)FolderState.Locked, api.GetState(@"\enc"));
			// Subfolders of a locked folder report NoMenu, not a state of their own.
			Assert.Equal((byte)FolderState.NoMenu, api.GetState(@"\enc\sub"));
			Assert.Throws<InvalidPasswordException>(() => api.Unlock(@"\enc", "wrong"));
			// While locked, the drive lists the stored encrypted names.
			Assert.Contains("a.txt.mountencr", d.List(@"\enc"));
			// The hint can be read without the password.
			Assert.Equal("hint", api.GetPasswordVerifierAsync(@"\enc").Result.Hint);
			api.Unlock(@"\enc", "pw");
			ShownPlain();
		}

		[Fact]
		public void DecryptingRestoresPlainFiles()
		{
			Encrypt(true);
			api.DecryptAsync(@"\enc", "pw", default).Wait();
			Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, Stored("enc"));
			// The plain content may be written back after DecryptAsync completes, so the check
			// waits through Until.
			d.Until("enc/sub/c.txt", "charlie");
		}
	}
}
