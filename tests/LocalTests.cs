/*
 * Tests the local-folder cloud on a temporary folder that each test instance creates and deletes.
 * Connect builds options from JSON that holds only the folder path. The tests cover listing,
 * writing, moving with renamed file-cache keys, copying, removing, and refusing moves while
 * uploads are under way. CacheKeys records keys, so Move's renaming of cache entries can be
 * checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Meltara.CloudMounter.Cloud;
using Directory = Meltara.CloudMounter.Cloud.Directory;
using File = Meltara.CloudMounter.Cloud.File;
using Xunit;
using Local = Meltara.CloudMounter.Cloud.Local;

public class LocalTests : IDisposable
{
	readonly string root = System.IO.Directory.CreateTempSubdirectory().FullName;

	public void Dispose() => System.IO.Directory.Delete(root, true);

	internal static BasicOptions Load(string json)
	{
		var serializer = new DataContractJsonSerializer(typeof(BasicOptions), new[] { typeof(Local.Options) });
		return (BasicOptions)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
	}

	ICloudConnection Connect() => Load($"{{\"__type\":\"local:#Meltara.CloudMounter.Cloud.Local\",\"path\":\"{root}\"}}").ConnectAsync().Result;

	sealed class CacheKeys : IFileCache
	{
		public readonly List<string> keys = new List<string>();
		/// <summary>
		/// Returns a copy, so Moved can replace entries while the caller is still enumerating Keys.
		/// </summary>
		public IEnumerable<string> Keys => keys.ToList();
		/// <summary>
		/// A key that is not in the list gives index -1, so the assignment throws.
		/// </summary>
		public void Moved(string oldKey, string newKey) => keys[keys.IndexOf(oldKey)] = newKey;
	}

	static string Read(ICloudConnection cloud, File file)
	{
		var content = new MemoryStream();
		cloud.GetFileContentAsync(file, content).Wait();
		return Encoding.UTF8.GetString(content.ToArray());
	}

	[Fact]
	public void ConnectionListsWritesReadsMovesAndRemoves()
	{
		System.IO.File.WriteAllText(Path.Combine(root, "old.txt"), "old");
		using var cloud = Connect();
		var top = cloud.GetRootDirectory();
		Assert.Equal(new[] { "old.txt" }, cloud.GetChildren(top).Select(e => e.GetName()));

		var dir = cloud.MakeDir(top, "dir");
		var file = cloud.NewFileAsync(dir, "a.txt", new MemoryStream(Encoding.UTF8.GetBytes("a longer text"))).Result;
		// Writing shorter content must cut the file, leaving "short" rather than "short text".
		cloud.SetFileContentAsync(file, new MemoryStream(Encoding.UTF8.GetBytes("short")), default).Wait();
		Assert.Equal("short", Read(cloud, (File)cloud.Get(file.Id)));

		var keys = new CacheKeys();
		keys.keys.Add(file.Id);
		var moved = cloud.Move(file, top, "b.txt", new string[0], keys);
		// The moved file's cache key is replaced by its new Id.
		Assert.Equal(new[] { moved.Id }, keys.keys);
		Assert.Equal("short", Read(cloud, (File)moved));
		cloud.Move(moved, dir, "c.txt", new string[0], keys);

		// Copy is only on the local connection, hence the cast.
		var copy = (Directory)((Local.Connection)cloud).Copy(dir, top, "copy");
		Assert.Equal(new[] { "c.txt" }, cloud.GetChildren(copy).Select(e => e.GetName()));
		cloud.Remove(cloud.GetChildren(copy).Single());
		cloud.Remove(copy);
		Assert.Equal(new[] { "dir", "old.txt" }, cloud.GetChildren(top).Select(e => e.GetName()).OrderBy(n => n));
		Assert.True(cloud.GetDrive().Total > 0);
	}

	[Fact]
	public void MoveIsRefusedWhileAFileUnderTheEntryUploads()
	{
		using var cloud = Connect();
		var top = cloud.GetRootDirectory();
		var dir = cloud.MakeDir(top, "dir");
		var file = cloud.NewFile(dir, "a.txt");
		var sibling = cloud.MakeDir(top, "dir2");
		var uploads = new[] { file.Id };
		Assert.Throws<Meltara.CloudMounter.Cloud.Error.Entry.MoveNotAllowed>(() => cloud.Move(file, top, "b.txt", uploads, new CacheKeys()));
		// Moving a directory is refused while a file below it uploads.
		Assert.Throws<Meltara.CloudMounter.Cloud.Error.Entry.MoveNotAllowed>(() => cloud.Move(dir, top, "moved", uploads, new CacheKeys()));
		// "dir2x/a.txt" starts with the sibling's path "dir2" but is not below it, so the rename
		// is allowed.
		Assert.Equal("renamed", cloud.Move(sibling, top, "renamed", new[] { root + "/dir2x/a.txt" }, new CacheKeys()).GetName());
		Assert.False(cloud.IsMoveSafe(file, uploads));
		// With no uploads, the same move is reported safe.
		Assert.True(cloud.IsMoveSafe(file, new string[0]));
	}
}
