/*
 * Tests the Dropbox options and connection against a temporary folder that each test instance
 * creates and points DROPBOX_STANDIN_ROOT at, so every test starts on an empty drive and deletes
 * it in Dispose. Sign-in is driven by the nested Browser, handed to
 * DropboxOptions.AuthenticateAsync through the static AuthenticatorUIFactory. Options are saved
 * and loaded with a DataContractJsonSerializer that knows the Dropbox options type, so the
 * "__type" hint picks that type. Connect skips sign-in by loading options with a fixed Id and
 * token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using Meltara.CloudMounter.Cloud;
using File = Meltara.CloudMounter.Cloud.File;
using Xunit;
using DropboxOptions = Meltara.CloudMounter.Cloud.Dropbox.Options;

public class DropboxTests : IDisposable
{
	readonly string root = System.IO.Directory.CreateTempSubdirectory().FullName;

	/// <summary>
	/// The variable is process-wide, so it must be set before any sign-in or connection in the test
	/// reads it.
	/// </summary>
	public DropboxTests() => Environment.SetEnvironmentVariable("DROPBOX_STANDIN_ROOT", root);

	public void Dispose() => System.IO.Directory.Delete(root, true);

	/// <summary>
	/// Plays the browser: shows the authorize page, then sends each redirect in turn, "{state}" being
	/// the state the sign-in asked for, until one is accepted; then the window closes.
	/// </summary>
	sealed class Browser : IRedirectAuthenticatorUI
	{
		readonly string[] fragments;
		/// <summary>
		/// One entry per isRedirect call, in order; the first entry is always for the authorize
		/// page itself.
		/// </summary>
		public readonly List<bool> accepted = new List<bool>();

		public Browser(params string[] fragments) => this.fragments = fragments;

		public void Navigate(Uri authorizeUri, Func<Uri, bool> isRedirect)
		{
			// Splits the authorize query into name and unescaped value; a parameter without '=' or
			// a repeated name would throw here.
			var query = authorizeUri.Query.TrimStart('?').Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
			// With state s and fragment "error=access_denied&state={state}", this sends
			// redirect_uri + "#error=access_denied&state=s". The authorize URI goes first, so the
			// sign-in must reject the page itself.
			foreach (var uri in fragments.Select(f => query["redirect_uri"] + "#" + f.Replace("{state}", query["state"])).Prepend(authorizeUri.ToString()))
			{
				accepted.Add(isRedirect(new Uri(uri)));
				// If no URI is accepted, the loop ends and Navigate returns as if the window were
				// closed.
				if (accepted.Last())
					return;
			}
		}
	}

	static DropboxOptions SignIn(Browser browser)
	{
		// The factory is static and shared, so each sign-in sets it right before authenticating.
		DropboxOptions.AuthenticatorUIFactory = () => browser;
		return DropboxOptions.AuthenticateAsync().GetAwaiter().GetResult();
	}

	/// <summary>
	/// The known type lets the serializer write and read the Dropbox options under their
	/// BasicOptions base.
	/// </summary>
	static readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(BasicOptions), new[] { typeof(DropboxOptions) });

	static BasicOptions Load(string json) => (BasicOptions)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));

	static ICloudConnection Connect() => Load("{\"__type\":\"dropbox:#Meltara.CloudMounter.Cloud.Dropbox\",\"Id\":\"42\",\"token\":\"t\"}").ConnectAsync().Result;

	static MemoryStream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

	static string Read(ICloudConnection cloud, File file)
	{
		var content = new MemoryStream();
		cloud.GetFileContentAsync(file, content).Wait();
		return Encoding.UTF8.GetString(content.ToArray());
	}

	[Fact]
	public async Task SignInGivesOptionsThatConnectAfterSaving()
	{
		// The redirect's uid becomes options.Id; User comes from the local account name.
		var options = SignIn(new Browser("access_token=t&token_type=bearer&uid=42&state={state}"));
		Assert.Equal(("42", Environment.UserName), (options.Id, options.User));
		Assert.Contains("@", options.Account);
		Assert.True(options.DriveSpace.Total > 0);

		var saved = new MemoryStream();
		serializer.WriteObject(saved, options);
		// A save and load round trip must keep enough to connect without a new sign-in.
		using var cloud = await Load(Encoding.UTF8.GetString(saved.ToArray())).ConnectAsync();
		Assert.Empty(cloud.GetChildren(cloud.GetRootDirectory()));
	}

	[Fact]
	public void RefusedSignInIsCancelled()
	{
		Assert.Throws<Meltara.CloudMounter.Cloud.Error.Auth.Cancelled>(() => SignIn(new Browser("error=access_denied&state={state}")));
	}

	[Fact]
	public void RedirectWithAnotherStateIsRejected()
	{
		var browser = new Browser("access_token=t&token_type=bearer&uid=42&state=forged");
		Assert.Throws<Meltara.CloudMounter.Cloud.Error.Auth.Cancelled>(() => SignIn(browser));
		// Both the authorize page and the redirect with the forged state are refused, so the
		// sign-in ends cancelled.
		Assert.Equal(new[] { false, false }, browser.accepted);
	}

	[Fact]
	public async Task ConnectionListsWritesReadsMovesAndRemoves()
	{
		using var cloud = Connect();
		var top = cloud.GetRootDirectory();
		var dir = cloud.MakeDir(top, "Dir");
		foreach (var name in new[] { "0", "1", "2", "3" })
			cloud.NewFile(dir, name);
		Assert.Equal(new[] { "0", "1", "2", "3" }, cloud.GetChildren(dir).Select(e => e.GetName()));

		var file = await cloud.NewFileAsync(top, "a.txt", Text("a longer text"));
		// Overwriting with shorter content must cut the file: Used is 5, the length of "short",
		// not 13.
		await cloud.SetFileContentAsync(file, Text("short"), default);
		Assert.Equal("short", Read(cloud, (File)cloud.Get(file.Id)));
		Assert.Equal(5, cloud.GetDrive().Used);

		var moved = cloud.Move(file, dir, "b.txt", new string[0], null);
		// Ids are paths from the drive root.
		Assert.Equal("/Dir/b.txt", moved.Id);
		Assert.Equal("short", Read(cloud, (File)moved));
		cloud.Remove(dir);
		Assert.Empty(cloud.GetChildren(top));
	}

	[Fact]
	public void TemporaryFileIsStoredUnderAnotherExtension()
	{
		using var cloud = Connect();
		// A name ending in ".tmp" is stored as ".CMTemp" in the folder but listed under the name
		// it was created with.
		cloud.NewFile(cloud.GetRootDirectory(), "~x.tmp");
		Assert.True(System.IO.File.Exists(Path.Combine(root, "~x.CMTemp")));
		Assert.Equal("~x.tmp", cloud.GetChildren(cloud.GetRootDirectory()).Single().GetName());
	}
}
