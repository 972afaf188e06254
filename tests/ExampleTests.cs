using System.Diagnostics;
using System.IO;
using Xunit;

public class ExampleTests
{
	static string Run(string settings, string home, string commands)
	{
		var start = new ProcessStartInfo("dotnet", $"Meltara.CloudMounter.Example.dll \"{settings}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
		start.Environment["HOME"] = home;
		start.Environment["XDG_DATA_HOME"] = null;
		using var example = Process.Start(start);
		example.StandardInput.Write(commands);
		example.StandardInput.Close();
		var output = example.StandardOutput.ReadToEnd();
		Assert.True(example.WaitForExit(60000));
		Assert.Equal(0, example.ExitCode);
		return output;
	}

	[Fact]
	public void ExampleMountsSavedSettingsAndKeepsThemForTheNextRun()
	{
		var home = Directory.CreateTempSubdirectory().FullName;
		var folder = Directory.CreateDirectory(Path.Combine(home, "folder")).FullName;
		var settings = Path.Combine(home, "settings.json");
		File.WriteAllText(settings, $"{{\"cloud\":{{\"__type\":\"local:#Meltara.CloudMounter.Cloud.Local\",\"Id\":\"folder\",\"User\":\"folder\",\"path\":\"{folder}\"}},\"letter\":\"E\",\"label\":\"Local\",\"uploads\":[]}}");

		var output = Run(settings, home, "mkdir sub\nput sub/a.txt hello\nput b.txt plain\ncat missing.txt\nencrypt sub pw --names my hint\nlock sub\nstate sub\nquit\n");
		Assert.Contains("ObjectNameNotFound", output);
		Assert.Contains("Locked", output);
		Assert.DoesNotContain("a.txt", string.Join(" ", Directory.GetFiles(Path.Combine(folder, "sub"))));

		output = Run(settings, home, "unlock sub pw\ncat sub/a.txt\nhint sub\nmv b.txt c.txt\ncat c.txt\n");
		Assert.Contains("hello\nmy hint\nplain", output.Replace("\r", ""));
		Assert.Equal("plain", File.ReadAllText(Path.Combine(folder, "c.txt")));
		Directory.Delete(home, true);
	}
}
