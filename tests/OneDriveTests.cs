/*
 * Tests run OneDrive options and connections against a service that environment variables point at
 * a temporary root. Under it, "drive" holds the user's items, "shared" holds items shared with
 * them, and "tokens" lists the tokens issued. The constructor sets the root, the account to sign
 * in and the token store path before each test, and Dispose deletes the root. Tests cover sign-in
 * with silent renewal, an account mismatch, connection operations and quota, mapped errors, and a
 * mounted Drive refusing changes to shared items.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Cloud.Error;
using Directory = Meltara.CloudMounter.Cloud.Directory;
using File = Meltara.CloudMounter.Cloud.File;
using Meltara.CloudMounter.Tests;
using DokanNet;
using Xunit;
using OneDrive = Meltara.CloudMounter.Cloud.OneDrive;

// The Microsoft.Graph and Microsoft.Identity.Client stand-ins play Microsoft's service in root.
public class OneDriveTests : IDisposable
{
	readonly string root = System.IO.Directory.CreateTempSubdirectory().FullName;

	public OneDriveTests()
	{
		Environment.SetEnvironmentVariable("ONEDRIVE_STANDIN_ROOT", root);
		Environment.SetEnvironmentVariable("MSAL_STANDIN_ACCOUNT", "alice");
		// The token store path is static and placed in root, so each test starts with no stored
		// token.
		OneDrive.Options.TokenStore.FilePath = Path.Combine(root, "OneDrive.Auth");
	}

	public void Dispose() => System.IO.Directory.Delete(root, true);

	string Tokens => Path.Combine(root, "tokens");

	// The service refuses every token issued so far.
	void RevokeTokens() => System.IO.File.WriteAllText(Tokens, "");

	void Share(string name)
	{
		// The shared file's content is its own name, which the Drive test reads back.
		System.IO.Directory.CreateDirectory(Path.Combine(root, "shared"));
		System.IO.File.WriteAllText(Path.Combine(root, "shared", name), name);
	}

	static BasicOptions RoundTrip(BasicOptions options)
	{
		// Listing OneDrive.Options as a known type lets it be written and read back through
		// BasicOptions, as saved settings are.
		var serializer = new DataContractJsonSerializer(typeof(BasicOptions), new[] { typeof(OneDrive.Options) });
		var json = new MemoryStream();
		serializer.WriteObject(json, options);
		json.Position = 0;
		return (BasicOptions)serializer.ReadObject(json);
	}

	static async Task<byte[]> Read(ICloudConnection cloud, File file)
	{
		var content = new MemoryStream();
		await cloud.GetFileContentAsync(file, content);
		return content.ToArray();
	}

	[Fact]
	public async Task SignIn_ConnectsWithStoredToken_ThenRenewsItSilently()
	{
		var options = RoundTrip(await OneDrive.Options.AuthenticateAsync());
		Assert.Equal("alice", options.User);
		(await options.ConnectAsync()).Dispose();
		// Sign-in issued one token, and connecting reused it.
		Assert.Single(System.IO.File.ReadAllLines(Tokens));
		RevokeTokens();
		using (var cloud = await options.ConnectAsync())
			Assert.NotNull(cloud.GetDrive().Total);
		// The renewed token is kept in the options and works as the stored one.
		(await RoundTrip(options).ConnectAsync()).Dispose();
		// Still one line: the token renewed after the revocation, carried through serialization,
		// is used without issuing another.
		Assert.Single(System.IO.File.ReadAllLines(Tokens));
	}

	[Fact]
	public async Task SignIn_AsAnotherUser_GivesUserMismatch()
	{
		var options = await OneDrive.Options.AuthenticateAsync();
		// With no stored token and the old ones refused, connecting must sign in again, now as a
		// different account.
		System.IO.File.Delete(OneDrive.Options.TokenStore.FilePath);
		RevokeTokens();
		Environment.SetEnvironmentVariable("MSAL_STANDIN_ACCOUNT", "bob");
		await Assert.ThrowsAsync<Auth.UserMismatch>(options.ConnectAsync);
	}

	[Fact]
	public async Task Connection_ListsWritesReadsMovesDeletesAndReportsQuota()
	{
		Share("theirs.txt");
		System.IO.Directory.CreateDirectory(Path.Combine(root, "shared", "theirs"));
		using var cloud = await (await OneDrive.Options.AuthenticateAsync()).ConnectAsync();
		var top = cloud.GetRootDirectory();
		var dir = cloud.MakeDir(top, "dir");
		// Written straight into the service's folder, so the listing counts them with the two
		// files added through the connection: 202.
		for (int i = 0; i < 200; i++)
			System.IO.File.WriteAllText(Path.Combine(root, "drive", "dir", $"{i}"), "");
		var small = cloud.NewFile(dir, "small.txt");
		await cloud.SetFileContentAsync(small, new MemoryStream(new byte[] { 1, 2, 3 }), default);
		var big = cloud.NewFile(dir, "big.bin");
		var data = new byte[5000000];
		// A fixed seed makes the 5,000,000 bytes the same on every run.
		new Random(1).NextBytes(data);
		await cloud.SetFileContentAsync(big, new MemoryStream(data), default);
		Assert.Equal(202, cloud.GetChildren(dir).Count());
		Assert.Equal(data, await Read(cloud, big));
		var moved = (File)cloud.Move(small, top, "renamed.txt", new string[0], null);
		Assert.Equal(new byte[] { 1, 2, 3 }, await Read(cloud, moved));
		cloud.Remove(dir);
		var children = cloud.GetChildren(top).ToList();
		// Removing "dir" took its 202 entries, leaving the shared folder and the moved file.
		Assert.Equal(new[] { "Shared with me", "renamed.txt" }, children.Select(e => e.GetName()));
		var shared = cloud.GetChildren((Directory)children[0]).ToList();
		Assert.Equal(new[] { "theirs", "theirs.txt" }, shared.Select(e => e.GetName()));
		Assert.IsType<SharedDirectory>(shared[0]);
		var drive = cloud.GetDrive();
		// Only renamed.txt's 3 bytes remain in the drive, and Free is Total minus Used.
		Assert.Equal(3, drive.Used);
		Assert.Equal(drive.Total - 3, drive.Free);
	}

	[Fact]
	public async Task RefusedTokenAndDeniedChange_SurfaceAsTheMountersErrors()
	{
		Share("theirs.txt");
		using var cloud = await (await OneDrive.Options.AuthenticateAsync()).ConnectAsync();
		var shared = (Directory)cloud.GetChildren(cloud.GetRootDirectory()).First();
		var theirs = (File)cloud.GetChildren(shared).Single();
		// A shared file can be read but not written; once tokens are revoked, even the read fails
		// as an authentication error.
		await Assert.ThrowsAsync<AccessDenied>(() => cloud.SetFileContentAsync(theirs, new MemoryStream(new byte[1]), default));
		RevokeTokens();
		await Assert.ThrowsAsync<Auth.Failed>(() => cloud.GetFileContentAsync(theirs, new MemoryStream()));
	}

	[Fact]
	public async Task Drive_RefusesChangesToSharedItemsAndAddingToSharedWithMe()
	{
		Share("theirs.txt");
		var options = await OneDrive.Options.AuthenticateAsync();
		System.IO.File.WriteAllText(Path.Combine(System.IO.Directory.CreateDirectory(Path.Combine(root, "drive")).FullName, "mine.txt"), "mine");
		string[] Items() => System.IO.Directory.GetFileSystemEntries(Path.Combine(root, "drive")).Concat(System.IO.Directory.GetFileSystemEntries(Path.Combine(root, "shared"))).ToArray();
		// Snapshot of both service folders, compared after unmounting to show nothing changed.
		var items = Items();
		using var d = new Drive().Mount(options, 'O');
		// Written content, or an open that truncates, is refused; reading is not.
		foreach (var (mode, access) in new[] { (FileMode.Open, DokanNet.FileAccess.WriteData), (FileMode.Create, DokanNet.FileAccess.ReadData), (FileMode.Truncate, DokanNet.FileAccess.ReadData) })
			Assert.Equal(NtStatus.AccessDenied, d.Open(@"\Shared with me\theirs.txt", mode, access, out _));
		Assert.Equal(NtStatus.AccessDenied, d.Move(@"\Shared with me\theirs.txt", @"\theirs.txt"));
		// Only refusal is required here, not a particular status.
		Assert.NotEqual(NtStatus.Success, d.Open(@"\Shared with me\NewDir", FileMode.CreateNew, DokanNet.FileAccess.ReadData, out _, true));
		Assert.NotEqual(NtStatus.Success, d.Move(@"\mine.txt", @"\Shared with me\mine.txt"));
		Assert.Equal("theirs.txt", Drive.S(d.Read(@"\Shared with me\theirs.txt")));
		d.Dispose();
		// No refused change was left as an upload for a later mount.
		Assert.Empty(d.Options.Uploads);
		Assert.Equal(items, Items());
	}
}
