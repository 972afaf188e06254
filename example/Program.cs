// The host's part, which neither the host application nor Windows plays here: mounts a mount's saved
// settings on the Dokan stand-in, then issues, for each command read from standard input, the calls
// that Windows (Dokan) or the encryption menu would make. At quit or at the end of the input the drive
// is unmounted and the settings are written back, pending uploads included.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DokanNet;
using Meltara.CloudMounter.Mounter;
using FileAccess = DokanNet.FileAccess;

static class Program
{
	static IDokanOperations drive;

	static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			Console.Error.WriteLine("usage: example SETTINGS.json");
			return 2;
		}
		var serializer = new DataContractJsonSerializer(typeof(Options), new[] {
			typeof(Meltara.CloudMounter.Cloud.Local.Options), typeof(Meltara.CloudMounter.Cloud.S3.Options),
			typeof(Meltara.CloudMounter.Cloud.Wasabi.WasabiOptions), typeof(Meltara.CloudMounter.Cloud.Dropbox.Options),
			typeof(Meltara.CloudMounter.Cloud.OneDrive.Options), typeof(Meltara.CloudMounter.Cloud.GDrive.Options) });
		Options options;
		using (var input = System.IO.File.OpenRead(args[0]))
			options = (Options)serializer.ReadObject(input);
		// What the host hands in: the Dropbox sign-in screen and the OneDrive token store.
		Meltara.CloudMounter.Cloud.Dropbox.Options.AuthenticatorUIFactory = () => new SignIn();
		Meltara.CloudMounter.Cloud.OneDrive.Options.TokenStore.FilePath = Path.Combine(AppDataFolder.Local, "OneDrive.Auth");

		var mounted = new TaskCompletionSource<bool>();
		var mountedDrive = new MountedDrive(false, options, isMounted => { if (isMounted) mounted.TrySetResult(true); }, e =>
		{
			if (e != null)
				Console.WriteLine($"error: {e}");
			mounted.TrySetResult(false);
		});
		if (mounted.Task.Result)
		{
			drive = Dokan.Find(options.GetMountPoint());
			Console.WriteLine($"mounted {options.GetMountPoint()} {options.Label}");
			var crypto = ((IMountedDrive)mountedDrive).CryptoApi;
			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				// A word in double quotes may hold spaces.
				var words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(word => word.Groups[1].Success ? word.Groups[1].Value : word.Value).ToArray();
				if (words.Length == 0)
					continue;
				try
				{
					Run(words, crypto);
				}
				catch (Exception e)
				{
					var error = (e as AggregateException)?.InnerException ?? e;
					Console.WriteLine(error is OperationException failed ? failed.error.ToString() : $"{error.GetType().Name}: {error.Message}");
				}
			}
		}
		mountedDrive.Dispose();
		mountedDrive.Task.Wait();
		using (var output = System.IO.File.Create(args[0]))
			serializer.WriteObject(output, options);
		return 0;
	}

	static string DrivePath(string path) => @"\" + path.Replace('/', '\\').TrimStart('\\');

	static void Run(string[] words, Meltara.CloudMounter.Mounter.Crypto.IFolderAPI crypto)
	{
		var path = DrivePath(words.Length > 1 ? words[1] : "");
		var status = NtStatus.Success;
		switch (words[0])
		{
			case "ls":
				status = drive.FindFiles(path, out var files, new DokanFileInfo());
				foreach (var file in files ?? new FileInformation[0])
					Console.WriteLine($"{(file.Attributes.HasFlag(FileAttributes.Directory) ? "<DIR>" : file.Length.ToString()),12} {file.FileName}");
				break;
			case "cat":
				status = Open(path, FileAccess.ReadData, FileMode.Open, false, info =>
				{
					var content = new MemoryStream();
					var buffer = new byte[4096];
					int read;
					NtStatus result;
					while ((result = drive.ReadFile(path, buffer, out read, content.Length, info)) == NtStatus.Success && read > 0)
						content.Write(buffer, 0, read);
					Console.WriteLine(Encoding.UTF8.GetString(content.ToArray()));
					return result;
				});
				break;
			case "put":
				var text = Encoding.UTF8.GetBytes(string.Join(" ", words.Skip(2)));
				status = Open(path, FileAccess.WriteData, FileMode.Create, false, info => drive.WriteFile(path, text, out _, 0, info));
				break;
			case "mkdir":
				status = Open(path, FileAccess.ReadData, FileMode.CreateNew, true, info => NtStatus.Success);
				break;
			case "rm":
			case "rmdir":
				var directory = words[0] == "rmdir";
				status = Open(path, FileAccess.Delete, FileMode.Open, directory, info =>
				{
					var result = directory ? drive.DeleteDirectory(path, info) : drive.DeleteFile(path, info);
					info.DeleteOnClose = result == NtStatus.Success;
					return result;
				});
				break;
			case "mv":
				status = Open(path, FileAccess.Delete, FileMode.Open, false, info => drive.MoveFile(path, DrivePath(words[2]), false, info));
				break;
			case "stat":
				status = drive.GetFileInformation(path, out var information, new DokanFileInfo());
				if (status == NtStatus.Success)
					Console.WriteLine($"{information.FileName} {information.Length} {information.Attributes} {information.LastWriteTime}");
				break;
			case "df":
				status = drive.GetDiskFreeSpace(out var available, out var total, out var free, new DokanFileInfo());
				Console.WriteLine($"total {total} free {free} available {available}");
				break;
			case "encrypt":
				var names = words.Length > 3 && words[3] == "--names";
				crypto.EncryptAsync(path, words[2], string.Join(" ", words.Skip(names ? 4 : 3)), true, names, CancellationToken.None, new Progress()).Wait();
				break;
			case "decrypt":
				// As the encryption menu does, a wrong password is refused before anything is changed.
				crypto.GetPasswordVerifierAsync(path).Result.AreFilenamesEncrypted(new Meltara.CloudMounter.Mounter.Crypto.Crypto(words[2]));
				crypto.DecryptAsync(path, words[2], CancellationToken.None, new Progress()).Wait();
				break;
			case "lock":
				crypto.Lock(path);
				break;
			case "unlock":
				crypto.Unlock(path, words[2]);
				break;
			case "state":
				var state = crypto.GetState(path);
				Console.WriteLine(state == 'U' ? "Unlocked" : state == 'L' ? "Locked" : state == 'D' ? "Decrypted" : "NoMenu");
				break;
			case "hint":
				Console.WriteLine(crypto.GetPasswordVerifierAsync(path).Result.Hint);
				break;
			default:
				Console.WriteLine("commands: ls cat put mkdir rm rmdir mv stat df encrypt decrypt lock unlock state hint quit (see README)");
				return;
		}
		if (status != NtStatus.Success)
			Console.WriteLine(status);
	}

	/// <summary>
	/// Opens the path as Windows does, runs the call on the open handle, then closes it.
	/// </summary>
	static NtStatus Open(string path, FileAccess access, FileMode mode, bool directory, Func<DokanFileInfo, NtStatus> call)
	{
		var info = new DokanFileInfo { IsDirectory = directory };
		var status = drive.CreateFile(path, access, FileShare.ReadWrite | FileShare.Delete, mode, FileOptions.None, FileAttributes.Normal, info);
		if (status != NtStatus.Success)
			return status;
		status = call(info);
		drive.Cleanup(path, info);
		drive.CloseFile(path, info);
		return status;
	}

	/// <summary>
	/// The sign-in screen: prints the authorize address and reads the addresses the browser was sent
	/// back to; an empty line or the end of the input closes it.
	/// </summary>
	sealed class SignIn : Meltara.CloudMounter.Cloud.IRedirectAuthenticatorUI
	{
		public void Navigate(Uri authorizeUri, Func<Uri, bool> isRedirect)
		{
			Console.WriteLine($"sign in at {authorizeUri}, then enter the address it redirects to:");
			string line;
			while (!string.IsNullOrWhiteSpace(line = Console.ReadLine()))
				if (Uri.TryCreate(line.Trim(), UriKind.Absolute, out var uri) && isRedirect(uri))
					return;
		}
	}

	sealed class Progress : IProgress<Meltara.CloudMounter.Mounter.Crypto.Progress>
	{
		public void Report(Meltara.CloudMounter.Mounter.Crypto.Progress value) { }
	}
}
