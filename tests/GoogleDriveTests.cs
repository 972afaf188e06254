/*
 * Tests the Google Drive options and connection against an HTTP service process started from
 * GoogleDriveStandIn.dll on a free local port, with its data in temp/drive and one user. The
 * constructor points XDG_DATA_HOME at the temporary folder for the token store and
 * MELTARA_GOOGLE_API_URL at the service, then waits for the service's "ready" line. Dispose kills
 * the process, restores both variables and deletes the folder. Because these variables are
 * process-wide, the collection turns off parallel runs for these tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using DokanNet;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Tests;
using Xunit;
using File = Meltara.CloudMounter.Cloud.File;
using GDriveOptions = Meltara.CloudMounter.Cloud.GDrive.Options;

/// <summary>
/// The tests point the token store (XDG_DATA_HOME) and the Google services at their own stand-in,
/// so they run alone.
/// </summary>
[CollectionDefinition(nameof(GoogleDriveTests), DisableParallelization = true)]
public class GoogleDriveCollection { }

[Collection(nameof(GoogleDriveTests))]
public class GoogleDriveTests : IDisposable
{
	const string USER = "alice@example.com";
	readonly string temp = System.IO.Directory.CreateTempSubdirectory().FullName;
	/// <summary>
	/// Saved so Dispose can restore it for tests that run later in the same process.
	/// </summary>
	readonly string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
	readonly string url;
	readonly Process standIn;

	public GoogleDriveTests()
	{
		var port = Meltara.CloudMounter.Tests.Drive.FreePort();
		url = $"http://127.0.0.1:{port}/";
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
		Environment.SetEnvironmentVariable("MELTARA_GOOGLE_API_URL", url);
		var dll = Path.Combine(AppContext.BaseDirectory, "GoogleDriveStandIn.dll");
		// Arguments are the port, the service's data folder and the user address.
		standIn = Process.Start(new ProcessStartInfo("dotnet", new[] { dll, port.ToString(), Path.Combine(temp, "drive"), USER }) { RedirectStandardOutput = true });
		// Blocks until the service reports ready, so the first request does not reach an unbound
		// port.
		Assert.Equal("ready", standIn.StandardOutput.ReadLine());
	}

	public void Dispose()
	{
		standIn.Kill();
		// Waiting for the exit frees the data folder before it is deleted.
		standIn.WaitForExit();
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
		Environment.SetEnvironmentVariable("MELTARA_GOOGLE_API_URL", null);
		System.IO.Directory.Delete(temp, true);
	}

	/// <summary>
	/// Authenticates with the user address alone, using the token store under XDG_DATA_HOME.
	/// </summary>
	static async Task<ICloudConnection> Connect() => await (await GDriveOptions.AuthenticateAsync(USER)).ConnectAsync();

	static MemoryStream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

	static async Task<string> Read(ICloudConnection cloud, File file)
	{
		var content = new MemoryStream();
		await cloud.GetFileContentAsync(file, content);
		return Encoding.UTF8.GetString(content.ToArray());
	}

	[Fact]
	public async Task StoredTokenGivesAccountAndSavedOptionsConnect()
	{
		var options = await GDriveOptions.AuthenticateAsync(USER);
		// User is expected as the address's part before '@', and Account as the full address.
		Assert.Equal(("alice", USER), (options.User, options.Account));
		Assert.NotEmpty(options.Id);

		var serializer = new DataContractJsonSerializer(typeof(BasicOptions), new[] { typeof(GDriveOptions) });
		var saved = new MemoryStream();
		serializer.WriteObject(saved, options);
		saved.Position = 0;
		using var cloud = await ((BasicOptions)serializer.ReadObject(saved)).ConnectAsync();
		// A new drive's root lists only the "Shared with me" folder.
		Assert.Equal("Shared with me", cloud.GetChildren(cloud.GetRootDirectory()).Single().GetName());
	}

	[Fact]
	public async Task ConnectionListsWritesReadsMovesAndRemoves()
	{
		using var cloud = await Connect();
		var root = cloud.GetRootDirectory();
		var a = cloud.MakeDir(root, "A");
		var b = cloud.MakeDir(root, "B");
		var file = await cloud.NewFileAsync(a, "x.txt", Text("hello"));
		Assert.Equal("hello", await Read(cloud, file));
		// Used counts the 5 bytes of "hello".
		Assert.Equal(5, cloud.GetDrive().Used);

		var moved = cloud.Move(file, b, "y.txt", new string[0], null);
		Assert.Empty(cloud.GetChildren(a));
		Assert.Equal("y.txt", cloud.GetChildren(b).Single().GetName());
		Assert.Equal("hello", await Read(cloud, (File)moved));

		cloud.Remove(b);
		// Removing B also removes the file moved into it, so Used returns to 0.
		Assert.Equal(new[] { "A", "Shared with me" }, cloud.GetChildren(root).Select(e => e.GetName()).OrderBy(n => n));
		Assert.Equal(0, cloud.GetDrive().Used);
	}

	[Fact]
	public async Task GoogleDocIsReadOnlyShortcutThatTheDriveRefusesToChange()
	{
		// Writes a document's metadata straight into the service's data folder; the document's id,
		// doc1, comes from the file name.
		System.IO.File.WriteAllText(Path.Combine(temp, "drive", "doc1.json"),
			"{\"name\":\"Plan\",\"mimeType\":\"application/vnd.google-apps.document\",\"sharedWithMe\":true}");
		using var d = new Drive().Mount(await GDriveOptions.AuthenticateAsync(USER), 'G');
		// A Google document is shown as a shortcut named after its name and its type's last
		// segment, plus ".url".
		Assert.Equal(new[] { "Plan.document.url" }, d.List(@"\Shared with me"));
		Assert.Equal(NtStatus.AccessDenied, d.Open(@"\Shared with me\Plan.document.url", FileMode.OpenOrCreate, DokanNet.FileAccess.WriteData, out _));
		// Both writing and moving the shortcut are refused with AccessDenied.
		Assert.Equal(NtStatus.AccessDenied, d.Move(@"\Shared with me\Plan.document.url", @"\Plan.url"));
		Assert.Contains("id=doc1", Drive.S(d.Read(@"\Shared with me\Plan.document.url")));
		d.Dispose();
		// The refused changes leave no upload queued after the mount is disposed.
		Assert.Empty(d.Options.Uploads);
	}

	[Fact]
	public async Task ThrottledTransferIsRetried_ThenFailsWhenThrottlingOutlastsTheBackoff()
	{
		using var cloud = await Connect();
		var file = await cloud.NewFileAsync(cloud.GetRootDirectory(), "x.txt", Text("hello"));
		(await new HttpClient().PostAsync(url + "standin/throttle?count=2", null)).EnsureSuccessStatusCode();
		Assert.Equal("hello", await Read(cloud, file));
		(await new HttpClient().PostAsync(url + "standin/throttle?count=1000", null)).EnsureSuccessStatusCode();
		// 1000 throttled requests outlast the backoff; the read and the write run together and
		// must both fail.
		await Task.WhenAll(Assert.ThrowsAsync<InvalidOperationException>(() => Read(cloud, file)),
			Assert.ThrowsAsync<InvalidOperationException>(() => cloud.SetFileContentAsync(file, Text("bye"), default)));
	}
}
