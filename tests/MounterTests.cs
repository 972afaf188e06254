/*
 * Tests drive MountedDrive by calling the IDokanOperations it registers, as Windows would through
 * Dokan, with a temporary folder serving as a Local cloud. A module initializer first moves HOME
 * and TMPDIR into a temporary home, so the app's data lands there. Drive mounts, waits for the
 * mounted callback and finds the operations by mount point. It wraps open and close pairs, block
 * writes, and polling until the saved upload list is empty. Held wraps a connection in a
 * DispatchProxy that holds each SetFileContentAsync until its Gate completes or the call is
 * cancelled. Each MounterTests instance owns one Drive, unmounts it, then deletes its folder.
 */
using DokanNet;
using Meltara.CloudMounter.Mounter;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using File = System.IO.File;
using FileAccess = DokanNet.FileAccess;

namespace Meltara.CloudMounter.Tests
{
	/// <summary>
	/// A temporary Local folder mounted by MountedDrive on the Dokan stand-in, driven by the calls Windows issues.
	/// </summary>
	internal sealed class Drive : IDisposable
	{
		/// <summary>
		/// Runs once when the test module loads, before any test type is used, so every test sees
		/// the temporary home.
		/// </summary>
		[ModuleInitializer]
		internal static void PointAppDataAtTemp()
		{
			var home = Directory.CreateTempSubdirectory("cm-home").FullName;
			AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(home, true);
			Environment.SetEnvironmentVariable("HOME", home);
			// .NET on Unix takes local application data from XDG_DATA_HOME when set, otherwise
			// from HOME, so clearing it keeps that folder under the temporary home.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
			Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(home, "tmp")).FullName);
			// Reads AppDataFolder.Local only after the variables are set, so any value it computes
			// and keeps lies under the temporary home.
			_ = AppDataFolder.Local;
		}

		public readonly string Folder = Directory.CreateTempSubdirectory("cm-").FullName;
		public readonly List<object> Events = new();
		/// <summary>
		/// Built on the first Mount and kept, so a later Mount with no arguments reuses the same
		/// options object and its cloud.
		/// </summary>
		public Mounter.Options Options;
		public MountedDrive Mounted;
		public IDokanOperations Ops;
		/// <summary>
		/// Replaced on each Mount and completed by the end callback; Dispose waits on it.
		/// </summary>
		TaskCompletionSource completed;

		public static Cloud.BasicOptions Local(string folder) =>
			LocalTests.Load($"{{\"__type\":\"local:#Meltara.CloudMounter.Cloud.Local\",\"path\":\"{folder}\",\"Id\":\"{Path.GetFileName(folder)}\"}}");

		public Drive Mount(Cloud.BasicOptions cloud = null, char letter = 'M')
		{
			Options ??= new Mounter.Options(cloud ?? Local(Folder)) { Letter = letter.ToString() };
			var mounted = new TaskCompletionSource();
			completed = new();
			// Both callbacks append to Events in order: the bool is true once mounted, and the end
			// value follows unmounting. A clean mount and unmount thus records true, false, null.
			Mounted = new MountedDrive(false, Options, m => { Events.Add(m); if (m) mounted.SetResult(); }, e => { Events.Add(e); completed.SetResult(); });
			Assert.True(mounted.Task.Wait(10000));
			// Found by mount point, so the tests call the same operations object that the mount
			// serves.
			Ops = DokanNet.Dokan.Find(Options.GetMountPoint());
			return this;
		}

		public void Dispose()
		{
			Mounted?.Dispose();
			// With no mount, Mounted is null and nothing is awaited; otherwise it waits up to 10 s
			// for the end callback.
			Assert.True(Mounted == null || completed.Task.Wait(10000));
			// Clearing Mounted makes a second Dispose, such as the test class's after a test's
			// own, do nothing.
			Mounted = null;
		}

		public string At(string name) => Path.Combine(Folder, name);

		public NtStatus Open(string path, FileMode mode, FileAccess access, out DokanFileInfo info, bool dir = false)
		{
			info = new DokanFileInfo { IsDirectory = dir };
			return Ops.CreateFile(path, access, FileShare.ReadWrite, mode, FileOptions.None, 0, info);
		}

		public void Close(string path, DokanFileInfo info)
		{
			Ops.Cleanup(path, info);
			Ops.CloseFile(path, info);
		}

		// A copy sets the end of file, then writes 4 KiB blocks in order, as Windows copies. Waits for the uploads.
		public void Write(string path, FileMode mode, byte[] data, bool copy = false, long offset = 0, bool wait = true)
		{
			Assert.Equal(NtStatus.Success, Open(path, mode, FileAccess.WriteData, out var info));
			if (copy)
				Assert.Equal(NtStatus.Success, Ops.SetEndOfFile(path, data.Length, info));
			// A copy of 70000 bytes makes 17 full 4096-byte writes plus one of 368 at offset
			// 69632. Otherwise one write covers all the data, and an empty array writes nothing.
			for (int at = 0, block = copy ? 4096 : data.Length; at < data.Length; at += block)
				Assert.Equal(NtStatus.Success, Ops.WriteFile(path, data.Skip(at).Take(block).ToArray(), out _, offset + at, info));
			Close(path, info);
			if (wait)
				Uploaded();
		}

		// The pending uploads that the drive saved last.
		public string Pending() => File.ReadAllText(Path.Combine(Options.CloudOptions.GetUploadsFolder(), "uploads.json"));

		// Waits until the saved list holds no pending upload: till then, moving an uploading file is refused.
		public void Uploaded() => Until(() => Pending() == "[]");

		public byte[] Read(string path)
		{
			Assert.Equal(NtStatus.Success, Open(path, FileMode.Open, FileAccess.ReadData, out var info));
			// 1 << 18 is 256 KiB, and a single ReadFile call fills it, so only files up to that
			// size come back whole.
			var buffer = new byte[1 << 18];
			Assert.Equal(NtStatus.Success, Ops.ReadFile(path, buffer, out var read, 0, info));
			Close(path, info);
			return buffer[..read];
		}

		public string[] List(string path)
		{
			Assert.Equal(NtStatus.Success, Open(path, FileMode.Open, FileAccess.ReadData, out var info, true));
			Ops.FindFiles(path, out var files, info);
			Close(path, info);
			// Ordinal order puts uppercase before lowercase, so "A.TXT" sorts before "a 1.txt".
			return files.Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
		}

		public NtStatus Move(string from, string to, bool dir = false)
		{
			// The open's status is ignored; the handle is closed under the destination name, where
			// the entry now is.
			Open(from, FileMode.Open, FileAccess.Delete, out var info, dir);
			var status = Ops.MoveFile(from, to, false, info);
			Close(to, info);
			return status;
		}

		public NtStatus Delete(string path, bool dir = false)
		{
			Open(path, FileMode.Open, FileAccess.Delete, out var info, dir);
			var status = dir ? Ops.DeleteDirectory(path, info) : Ops.DeleteFile(path, info);
			// Under Dokan's contract DeleteFile and DeleteDirectory only check, and removal
			// happens at Cleanup when DeleteOnClose is set, so a refused delete closes without
			// removing.
			info.DeleteOnClose = status == NtStatus.Success;
			Close(path, info);
			return status;
		}

		public static void Until(Func<bool> done)
		{
			// Polls up to 200 times, 50 ms apart (about 10 s), and counts an IOException as not
			// yet done. The final assert reruns the check, so a timeout fails with false or with
			// the check's own exception.
			for (var i = 0; i < 200 && !Try(done); i++)
				Thread.Sleep(50);
			Assert.True(done());
		}

		static bool Try(Func<bool> done)
		{
			try
			{
				return done();
			}
			catch (IOException)
			{
				return false;
			}
		}

		// Reads once the upload has set the size: an open file makes an upload fail.
		public void Until(string name, string content) => Until(() => new FileInfo(At(name)).Length == content.Length && File.ReadAllText(At(name)) == content);

		public static byte[] B(string text) => Encoding.UTF8.GetBytes(text);

		public static string S(byte[] bytes) => Encoding.UTF8.GetString(bytes);

		/// <summary>
		/// Each byte is i * 7 + i / 256, truncated; for i = 300 that is 2101, stored as 53. The i /
		/// 256 term shifts each 256-byte run, so blocks differ.
		/// </summary>
		public static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();

		// A port of 127.0.0.1 that nothing listens on, for a server that a test starts.
		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Stopping frees the port, so the caller can bind it.
			listener.Stop();
			return port;
		}
	}

	// A Local connection whose uploads wait for Gate (or cancellation), as on a stalled network.
	internal class Held : Cloud.BasicOptions
	{
		public readonly Cloud.BasicOptions Inner;
		public readonly TaskCompletionSource Gate = new();

		/// <summary>
		/// Carries the wrapped options' Id.
		/// </summary>
		public Held(Cloud.BasicOptions inner) => Id = (Inner = inner).Id;

		public override Cloud.ICloud GetCloud() => Inner.GetCloud();

		public override async Task<Cloud.ICloudConnection> ConnectAsync()
		{
			// The proxy both implements ICloudConnection and derives from Connection, so it is
			// cast through object to set its fields.
			var proxy = DispatchProxy.Create<Cloud.ICloudConnection, Connection>();
			(((Connection)(object)proxy).inner, ((Connection)(object)proxy).gate) = (await Inner.ConnectAsync(), Gate.Task);
			return proxy;
		}

		public class Connection : DispatchProxy
		{
			internal object inner;
			internal Task gate;

			/// <summary>
			/// Only SetFileContentAsync is held, matched by name; every other call goes straight to
			/// the wrapped connection.
			/// </summary>
			protected override object Invoke(MethodInfo method, object[] args) =>
				method.Name == "SetFileContentAsync" ? Upload(method, args) : method.Invoke(inner, args);

			async Task Upload(MethodInfo method, object[] args)
			{
				// The third argument is taken as the call's CancellationToken. If it cancels
				// first, WaitAsync throws and the upload never reaches the wrapped connection.
				await gate.WaitAsync((CancellationToken)args[2]);
				await (Task)method.Invoke(inner, args);
			}
		}
	}

	public sealed class MounterTests : IDisposable
	{
		/// <summary>
		/// xUnit makes a new instance per test, so each test gets its own Drive and folder.
		/// </summary>
		readonly Drive d = new Drive();

		public void Dispose()
		{
			d.Dispose();
			Directory.Delete(d.Folder, true);
		}

		[Fact]
		public void MountReportsMountedThenUnmountedAndCompletes()
		{
			d.Mount().Dispose();
			Assert.Equal(new object[] { true, false, null }, d.Events);
		}

		[Fact]
		public void ListingHidesSignatureAndSuffixesNamesDifferingInCase()
		{
			foreach (var name in new[] { "a.txt", "A.TXT", ".CMEncrypted" })
				File.WriteAllText(d.At(name), name);
			Directory.CreateDirectory(d.At("sub"));
			// ".CMEncrypted" is left out. "a.txt" and "A.TXT" clash when case is ignored, so one
			// of them is listed with " 1" before its extension.
			Assert.Equal(new[] { "A.TXT", "a 1.txt", "sub" }, d.Mount().List(@"\"));
			Assert.Equal("a.txt", Drive.S(d.Read(@"\a 1.txt")));
		}

		[Fact]
		public void FilesAreCreatedReadChangedAndOverwritten()
		{
			File.WriteAllText(d.At("old.txt"), "old content");
			d.Mount().Write(@"\new.txt", FileMode.CreateNew, Drive.B("new"));
			Assert.Equal("new", File.ReadAllText(d.At("new.txt")));
			Assert.Equal("old content", Drive.S(d.Read(@"\old.txt")));
			// Writing three bytes at offset 0 of an opened file replaces just those bytes, so "old
			// content" becomes "OLD content", while Create then truncates.
			d.Write(@"\old.txt", FileMode.Open, Drive.B("OLD"));
			Assert.Equal("OLD content", File.ReadAllText(d.At("old.txt")));
			d.Write(@"\old.txt", FileMode.Create, Drive.B("x"));
			Assert.Equal("x", File.ReadAllText(d.At("old.txt")));
		}

		[Fact]
		public void SetEndOfFileResizesAndWindowsCopyArrivesWhole()
		{
			File.WriteAllText(d.At("f.txt"), "0123456789");
			d.Mount().Open(@"\f.txt", FileMode.Open, FileAccess.WriteData, out var info);
			Assert.Equal(NtStatus.Success, d.Ops.SetEndOfFile(@"\f.txt", 4, info));
			d.Close(@"\f.txt", info);
			// The new size reaches the folder only through the upload, so this polls.
			d.Until("f.txt", "0123");
			var data = Drive.Data(70000);
			d.Write(@"\copy.bin", FileMode.CreateNew, data, true);
			Assert.Equal(data, File.ReadAllBytes(d.At("copy.bin")));
		}

		[Fact]
		public void FilesAndFoldersAreMovedAndRenamed()
		{
			File.WriteAllText(d.At("a.txt"), "a");
			Directory.CreateDirectory(d.At("dir"));
			Directory.CreateDirectory(d.At("other"));
			Assert.Empty(d.Mount().List(@"\dir"));
			Assert.Equal(NtStatus.Success, d.Move(@"\a.txt", @"\dir\b.txt"));
			Assert.Equal(NtStatus.Success, d.Move(@"\dir", @"\other\dir2", true));
			Assert.Equal(new[] { "other" }, d.List(@"\"));
			Assert.Equal(new[] { "b.txt" }, d.List(@"\other\dir2"));
			Assert.Equal("a", Drive.S(d.Read(@"\other\dir2\b.txt")));
		}

		[Fact]
		public void FilesAndEmptyFoldersAreDeletedNotFullOnesOrTheRoot()
		{
			File.WriteAllText(d.At("a.txt"), "a");
			Directory.CreateDirectory(d.At("empty"));
			Directory.CreateDirectory(d.At("full"));
			File.WriteAllText(d.At("full/x"), "x");
			Assert.Equal(NtStatus.Success, d.Mount().Delete(@"\a.txt"));
			Assert.Equal(NtStatus.Success, d.Delete(@"\empty", true));
			Assert.Equal(NtStatus.DirectoryNotEmpty, d.Delete(@"\full", true));
			// The root still holds "full", so it is refused as not empty.
			Assert.Equal(NtStatus.DirectoryNotEmpty, d.Delete(@"\", true));
			Assert.Equal(NtStatus.ObjectNameNotFound, d.Open(@"\a.txt", FileMode.Open, FileAccess.ReadData, out _));
			Assert.Equal(new[] { "full" }, Directory.GetFileSystemEntries(d.Folder).Select(Path.GetFileName));
		}

		[Fact]
		public void DriveSpaceComesFromTheFoldersVolume()
		{
			var volume = new System.IO.DriveInfo(Path.GetPathRoot(d.Folder));
			Assert.Equal(NtStatus.Success, d.Mount().Ops.GetDiskFreeSpace(out var free, out var total, out _, new DokanFileInfo()));
			Assert.Equal(volume.TotalSize, total);
			// Free space is read twice at different times, so a 64 MiB (1 << 26) margin either way
			// is allowed.
			Assert.InRange(free, volume.AvailableFreeSpace - (1 << 26), volume.AvailableFreeSpace + (1 << 26));
		}

		[Fact]
		public void UploadUnfinishedAtUnmountIsKeptAndDoneOnNextMount()
		{
			File.WriteAllText(d.At("f.txt"), "old");
			var held = new Held(Drive.Local(d.Folder));
			// Held keeps the upload pending, so the write must not wait for it.
			d.Mount(held).Write(@"\f.txt", FileMode.Open, Drive.B("newer"), wait: false);
			d.Dispose();
			// The unmount left the held upload unfinished, so it stays in the saved list and the
			// folder keeps its old content.
			Assert.Contains("f.txt", d.Pending());
			Assert.Equal("old", File.ReadAllText(d.At("f.txt")));
			held.Gate.SetResult();
			// Options is reused, so this mount still goes through held, whose Gate is now open.
			d.Mount();
			d.Until("f.txt", "newer");
		}
	}
}
