using System.Diagnostics;

// Runs the built apssign.exe with mono, as a user would.
static class Apssign
{
	static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin",
		new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net48/apssign.exe"));

	// Standard streams redirected: for runs that end before the password prompt.
	public static (int Code, string Out, string Err) Run(string dir, params string[] args)
	{
		var start = new ProcessStartInfo("mono") { WorkingDirectory = dir };
		start.ArgumentList.Add(Exe);
		foreach (var arg in args)
			start.ArgumentList.Add(arg);
		return Finish(start, null);
	}

	// Under a pseudo-terminal, with keys typed at the password prompt; Out has all that it printed.
	public static (int Code, string Out, string Err) Typed(string dir, string keys, string args)
	{
		var start = new ProcessStartInfo("script", ["-qec", $"stty cols 80 rows 24; mono '{Exe}' {args}", "/dev/null"]) { WorkingDirectory = dir };
		start.Environment["TERM"] = "xterm";
		return Finish(start, keys);
	}

	static (int, string, string) Finish(ProcessStartInfo start, string? keys)
	{
		start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
		using var process = Process.Start(start)!;
		var error = process.StandardError.ReadToEndAsync();
		var output = "";
		var reading = Task.Run(() =>
		{
			for (int c; (c = process.StandardOutput.Read()) >= 0; )
			{
				output += (char)c;
				// Keys go in once Mono has set the terminal to read key by key, which it ends by
				// asking for the cursor position; typed sooner, the terminal's own line editing
				// would take Backspace.
				if (keys != null && output.EndsWith("\x1b[6n"))
				{
					process.StandardInput.Write(keys);
					process.StandardInput.Close();
					keys = null;
				}
			}
		});
		if (keys == null)
			process.StandardInput.Close();
		if (!process.WaitForExit(30000))
		{
			process.Kill(true);
			Assert.Fail("apssign did not end");
		}
		reading.Wait();
		return (process.ExitCode, output, error.Result);
	}
}
