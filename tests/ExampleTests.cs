/*
 * Runs the example program as a child process with dotnet, feeding it commands on standard input
 * and checking its output and the files it leaves. Each test makes a temporary home holding a
 * folder and a settings.json that describes the cloud. HOME points at that home and XDG_DATA_HOME
 * is unset, so the program's app data lands under home/.local/share. Some tests run the same
 * settings twice to check that what one run saves, such as a lock, a hint or a token, is used by
 * the next.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class ExampleTests
{
	// The commands are written once the first line (the mount's, or the sign-in's) is read. Environment: "NAME=value", "NAME=" unsets.
	static string Run(string settings, string home, Func<string, string> commands, params string[] environment)
	{
		// The settings path is quoted so a path with spaces stays one argument.
		var start = new ProcessStartInfo("dotnet", $"Meltara.CloudMounter.Example.dll \"{settings}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
		start.Environment["HOME"] = home;
		start.Environment["XDG_DATA_HOME"] = null;
		foreach (var pair in environment.Select(variable => variable.Split('=', 2)))
			start.Environment[pair[0]] = pair[1] == "" ? null : pair[1];
		using var example = Process.Start(start);
		// The first line is read before any command is written, so commands can be built from it,
		// such as the sign-in's state.
		var first = example.StandardOutput.ReadLine();
		example.StandardInput.Write(commands(first));
		// Closing input gives the program end of input after the last command.
		example.StandardInput.Close();
		var output = first + "\n" + example.StandardOutput.ReadToEnd();
		// Waits at most 60 seconds; a hang fails the test instead of blocking it.
		Assert.True(example.WaitForExit(60000));
		Assert.Equal(0, example.ExitCode);
		return output;
	}

	static (string home, string folder, string settings) Sample(string cloud)
	{
		var home = Directory.CreateTempSubdirectory().FullName;
		var folder = Directory.CreateDirectory(Path.Combine(home, "folder")).FullName;
		var settings = Path.Combine(home, "settings.json");
		// Doubled braces yield literal JSON braces; FOLDER in the cloud fragment is replaced by
		// the folder's full path.
		File.WriteAllText(settings, $"{{\"cloud\":{{{cloud.Replace("FOLDER", folder)}}},\"letter\":\"E\",\"label\":\"Sample\",\"uploads\":[]}}");
		return (home, folder, settings);
	}

	static (string home, string folder, string settings) Local() =>
		Sample("\"__type\":\"local:#Meltara.CloudMounter.Cloud.Local\",\"Id\":\"folder\",\"User\":\"folder\",\"path\":\"FOLDER\"");

	[Fact]
	public void ExampleMountsSavedSettingsAndKeepsThemForTheNextRun()
	{
		var (home, folder, settings) = Local();
		// "cat missing.txt" yields the ObjectNameNotFound status; "--names" encrypts names and the
		// rest of the line, "my hint", becomes the hint.
		var output = Run(settings, home, _ => "put b.txt plain\nmkdir sub\nmkdir \"my dir\"\nput sub/a.txt hello\ncat missing.txt\nencrypt sub pw --names my hint\nlock sub\nstate sub\nquit\n");
		Assert.Contains("ObjectNameNotFound", output);
		Assert.Contains("Locked", output);
		// With names encrypted, no stored name in sub contains "a.txt" once it is locked.
		Assert.DoesNotContain("a.txt", string.Join(" ", Directory.GetFiles(Path.Combine(folder, "sub"))));

		output = Run(settings, home, _ => "unlock sub pw\ncat sub/a.txt\nhint sub\nmv b.txt \"my dir/c d.txt\"\ncat \"my dir/c d.txt\"\n");
		// The second run must unlock with the saved verifier, then print the file, the hint and
		// the moved file in that order.
		Assert.Contains("hello\nmy hint\nplain", output.Replace("\r", ""));
		Assert.Equal("plain", File.ReadAllText(Path.Combine(folder, "my dir", "c d.txt")));
		Directory.Delete(home, true);
	}

	[Fact]
	public void ExampleDecryptRefusesAWrongPasswordBeforeChangingTheFolder()
	{
		var (home, folder, settings) = Local();
		// Running with --names makes stored names depend on the key, which is what the check after
		// the wrong password watches.
		Run(settings, home, _ => "mkdir sec\nput sec/a.txt secret\nencrypt sec pw1 --names\n");
		// A wrong key would write the files under other names; the encrypted file's own upload may still be under way.
		string[] Stored() => Directory.GetFiles(Path.Combine(folder, "sec")).Select(Path.GetFileName).Order().ToArray();
		var encrypted = Stored();
		Assert.Contains("InvalidPasswordException", Run(settings, home, _ => "decrypt sec wrong\n"));
		Assert.Equal(encrypted, Stored());
		// The plain file's upload may still be pending at the end; the drive shows it at once.
		Assert.Contains("secret", Run(settings, home, _ => "decrypt sec pw1\ncat sec/a.txt\n"));
		// After the right password only the plain name is stored.
		Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(Path.Combine(folder, "sec")).Select(Path.GetFileName));
		Directory.Delete(home, true);
	}

	[Fact]
	public void ExampleSignsInToDropboxOnTheConsoleWhenTheTokenIsRefused()
	{
		// An empty token is refused, so the run starts a console sign-in.
		var (home, folder, settings) = Sample("\"__type\":\"dropbox:#Meltara.CloudMounter.Cloud.Dropbox\",\"Id\":\"42\",\"User\":\"Sample User\",\"token\":\"\"");
		File.WriteAllText(Path.Combine(folder, "hello.txt"), "hi");
		// The empty first input line answers the sign-in, which then ends cancelled and the
		// listing shows nothing.
		var output = Run(settings, home, _ => "\nls\n", "DROPBOX_STANDIN_ROOT=" + folder);
		Assert.Contains("Error.Auth+Cancelled", output);
		Assert.DoesNotContain("hello.txt", output);

		// The redirect reuses the state printed in the first line; the accepted token is then
		// written back into the settings file.
		output = Run(settings, home, signIn => $"http://localhost/dropbox#access_token=new-token&token_type=bearer&uid=42&state={Regex.Match(signIn, "state=(\\w+)").Groups[1]}\nls\n", "DROPBOX_STANDIN_ROOT=" + folder);
		Assert.Contains("hello.txt", output);
		Assert.Contains("\"token\":\"new-token\"", File.ReadAllText(settings));
		Directory.Delete(home, true);
	}

	[Fact]
	public void ExampleKeepsTheOneDriveSignInInTheAppDataFolder()
	{
		var (home, folder, settings) = Sample("\"__type\":\"onedrive:#Meltara.CloudMounter.Cloud.OneDrive\",\"Id\":\"alice@example.com\",\"User\":\"alice@example.com\"");
		Assert.StartsWith("mounted", Run(settings, home, _ => "", "ONEDRIVE_STANDIN_ROOT=" + folder, "MSAL_STANDIN_ACCOUNT=alice@example.com"));
		// The sign-in's token cache is written under home/.local/share, because XDG_DATA_HOME is
		// unset.
		Assert.True(File.Exists(Path.Combine(home, ".local", "share", "Meltara Software", "CloudMounter", "OneDrive.Auth")));
		// With the saved token refused and no sign-in to be had, the token store's account is renewed silently.
		File.WriteAllText(Path.Combine(folder, "tokens"), "");
		// Unsetting MSAL_STANDIN_ACCOUNT makes any interactive sign-in end as cancelled.
		Assert.StartsWith("mounted", Run(settings, home, _ => "", "ONEDRIVE_STANDIN_ROOT=" + folder, "MSAL_STANDIN_ACCOUNT="));
		Directory.Delete(home, true);
	}
}
