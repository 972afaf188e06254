/*
 * Tests S3 connections against moto's S3 server, which MotoServer starts with python3 on a free
 * loopback port. It names the port to the code through the S3 service URL variable and waits until
 * the port accepts a TCP connection. IClassFixture shares one server across all S3Tests, so
 * buckets made by one test are visible to the others. Connect uses fixed credentials and a bucket;
 * with "/" or null the root lists buckets as folders. Tests cover buckets as top folders,
 * operations inside one bucket including moves that update cache keys, and WasabiOptions following
 * the same URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Meltara.CloudMounter.Cloud;
using Meltara.CloudMounter.Cloud.Wasabi;
using Xunit;
using Directory = Meltara.CloudMounter.Cloud.Directory;
using File = Meltara.CloudMounter.Cloud.File;
using S3 = Meltara.CloudMounter.Cloud.S3;

/// <summary>
/// moto's S3 server on a free port of 127.0.0.1, named to the code by the setting.
/// </summary>
public sealed class MotoServer : IDisposable
{
	readonly Process process;

	public MotoServer()
	{
		var port = Meltara.CloudMounter.Tests.Drive.FreePort();
		process = Process.Start(new ProcessStartInfo("python3", $"-m moto.server -H 127.0.0.1 -p {port}") { RedirectStandardOutput = true, RedirectStandardError = true });
		// The empty handlers and asynchronous reads drain the redirected output, so the server
		// never stalls on a full pipe.
		process.OutputDataReceived += delegate { };
		process.ErrorDataReceived += delegate { };
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		Environment.SetEnvironmentVariable(S3.Options.SERVICE_URL, $"http://127.0.0.1:{port}");
		for (var tries = 0; ; tries++)
		{
			// Retries every 100 ms for up to 300 attempts (about 30 s); after that the
			// SocketException escapes and the fixture fails.
			try { using var client = new TcpClient("127.0.0.1", port); return; }
			catch (SocketException) when (tries < 300) { Thread.Sleep(100); }
		}
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable(S3.Options.SERVICE_URL, null);
		// Kills the whole process tree that python3 started.
		process.Kill(true);
		process.Dispose();
	}
}

public class S3Tests : IClassFixture<MotoServer>
{
	static BasicOptions RoundTrip(BasicOptions options)
	{
		// Both option subtypes are known types, so either comes back as its own type.
		var serializer = new DataContractJsonSerializer(typeof(BasicOptions), new[] { typeof(S3.Options), typeof(WasabiOptions) });
		var json = new MemoryStream();
		serializer.WriteObject(json, options);
		return (BasicOptions)serializer.ReadObject(new MemoryStream(json.ToArray()));
	}

	/// <summary>
	/// Blocks on ConnectAsync, since these helpers are synchronous.
	/// </summary>
	static ICloudConnection Connect(string bucket) => new S3.Options { AccessKey = "key", SecretKey = "secret", Bucket = bucket }.ConnectAsync().Result;

	static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

	static string Read(ICloudConnection cloud, File file)
	{
		var content = new MemoryStream();
		cloud.GetFileContentAsync(file, content).Wait();
		return Encoding.UTF8.GetString(content.ToArray());
	}

	static string[] Names(ICloudConnection cloud, Directory dir) => cloud.GetChildren(dir).Select(e => e.GetName()).ToArray();

	sealed class CacheKeys : IFileCache
	{
		public readonly List<string> keys = new List<string>();
		public IEnumerable<string> Keys => keys;
		/// <summary>
		/// Replaces the old key in place, so the list keeps its order.
		/// </summary>
		public void Moved(string oldKey, string newKey) => keys[keys.IndexOf(oldKey)] = newKey;
	}

	[Fact]
	public async Task EveryBucketIsATopFolder()
	{
		using var cloud = Connect("/");
		var root = cloud.GetRootDirectory();
		var one = cloud.MakeDir(root, "one");
		cloud.MakeDir(root, "two");
		await cloud.NewFileAsync(one, "a.txt", Text("in one"));

		var options = (S3.Options)RoundTrip(new S3.Options { AccessKey = "key", SecretKey = "secret" });
		// After the round trip the Id is the access key.
		Assert.Equal("key", options.Id);
		options.Update();
		// Subset, since other tests on the shared server add buckets of their own.
		Assert.Subset(options.Buckets.ToHashSet(), new HashSet<string> { "one", "two" });
		Assert.Subset(Names(cloud, root).ToHashSet(), new HashSet<string> { "one", "two" });
		Assert.Equal("in one", Read(cloud, (File)cloud.GetChildren(one).Single()));
	}

	[Fact]
	public async Task BucketRootListsWritesReadsMovesAndRemoves()
	{
		using (var all = Connect(null))
			all.MakeDir(all.GetRootDirectory(), "work");
		using var cloud = Connect("work");
		var root = cloud.GetRootDirectory();
		var dir = cloud.MakeDir(root, "dir");
		var file = await cloud.NewFileAsync(dir, "a.txt", Text("a longer text"));
		await cloud.SetFileContentAsync(file, Text("short"), default);
		Assert.Equal("short", Read(cloud, (File)cloud.Get(file.Id)));

		var keys = new CacheKeys();
		keys.keys.Add(file.Id);
		// A move of a folder holding a key listed as in use is refused.
		Assert.Throws<Meltara.CloudMounter.Cloud.Error.Entry.MoveNotAllowed>(() => cloud.Move(dir, root, "x", keys.keys, keys));
		var moved = (Directory)cloud.Move(dir, root, "renamed", new string[0], keys);
		Assert.Equal(new[] { "renamed" }, Names(cloud, root));
		var inside = (File)cloud.GetChildren(moved).Single();
		// The allowed move reported the file's new key through Moved, replacing the old one.
		Assert.Equal(new[] { inside.Id }, keys.keys);
		Assert.Equal("short", Read(cloud, inside));

		cloud.Remove(moved);
		Assert.Empty(cloud.GetChildren(root));
	}

	[Fact]
	public async Task WasabiUsesTheSetting()
	{
		using (var all = Connect("/"))
			all.MakeDir(all.GetRootDirectory(), "wasabi");
		var options = (WasabiOptions)RoundTrip(new WasabiOptions { AccessKey = "key", SecretKey = "secret", Bucket = "wasabi" });
		using var cloud = await options.ConnectAsync();
		// NewFile makes an empty file in the bucket named by the options, and the listing shows
		// it.
		cloud.NewFile(cloud.GetRootDirectory(), "b.txt");
		Assert.Equal(new[] { "b.txt" }, Names(cloud, cloud.GetRootDirectory()));
	}
}
